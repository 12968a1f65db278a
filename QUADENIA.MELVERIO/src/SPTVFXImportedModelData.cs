/*
 * Reads node hierarchies and keyframe animation, samples the resulting tracks, and computes
 * rest-pose bounds. ReadAnimation is shared by model loading and by ReadMotion, which reads a
 * standalone animation stream with its own header. Parents always precede their children in Nodes,
 * which lets RecalculateRestBounds compose world transforms in a single forward pass.
 * EvaluateTrack samples a Track with step, linear, spherical or cubic Hermite interpolation,
 * clamping to the first and last keys. Every read goes through ReadCount, ReadFinite or
 * ReadFloats, so out-of-range data raises InvalidDataException.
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
        /// Local transform relative to Parent. Rotation is a quaternion stored as x, y, z, w, and
        /// Parent is -1 for a root.
        /// </summary>
        internal sealed class Node
        {
            internal string Name;
            internal int Parent = -1;
            internal float[] Position = new float[3]; internal float[] Rotation = new[] { 0f, 0f, 0f, 1f }; internal float[] Scale = new[] { 1f, 1f, 1f };
        }

        /// <summary>
        /// Values stores the components of each key consecutively. Interpolation 1 holds the lower
        /// key (step), 2 is cubic Hermite using InTangents and OutTangents, and 0 is linear, or
        /// spherical for quaternions. The tangent arrays are set only for mode 2.
        /// </summary>
        internal sealed class Track
        {
            internal int Interpolation;
            internal float[] Times;
            internal float[] Values, InTangents, OutTangents;
        }

        /// <summary>
        /// Any one of the three tracks may be null, but ReadAnimation rejects a channel where all
        /// three are null.
        /// </summary>
        internal sealed class Channel
        {
            internal int NodeIndex;
            internal Track PositionKeys, RotationKeys, ScaleKeys;
        }

        internal sealed class Clip
        {
            internal string Name;
            internal float Duration;
            internal readonly List<Channel> Channels = new List<Channel>();
            internal readonly List<MorphChannel> MorphChannels = new List<MorphChannel>();
        }

        /// <summary>
        /// MaximumAnimationKeys caps the sum over every track in the file, including morph weight
        /// tracks.
        /// </summary>
        internal const int MaximumNodes = 2048, MaximumClips = 64, MaximumAnimationKeys = 1000000;

        internal static SPTVFXImportedModelData ReadMotion(Stream stream)
        {
            if (!stream.CanSeek || stream.Length > 128L * 1024 * 1024)
                throw new InvalidDataException("Animation data exceeds the import limit.");
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // Requires a fixed 32-bit header value followed by format version 1.
                if (reader.ReadInt32() != 0x4D545053 || reader.ReadInt32() != 1)
                    throw new InvalidDataException("Unsupported animation data.");
                var data = new SPTVFXImportedModelData();
                // With deformed set to true, ReadAnimation does not require clips and skips
                // RecalculateRestBounds, so the bounds keep their initial inverted values. The
                // checks below then require at least one clip and at least one transform channel
                // per clip.
                data.ReadAnimation(reader, true);
                if (data.Clips.Count == 0 || data.Clips.Exists((c) => c.Channels.Count == 0))
                    throw new InvalidDataException("This file contains no skeletal transform animation.");
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Unexpected animation data.");
                return data;
            }
        }

        /// <summary>
        /// Reads the node hierarchy and the clips, and returns the number of keys read so far so
        /// that the caller can keep applying the same cap. When deformed is true, zero clips and
        /// zero channels are allowed and the bounds are not computed here.
        /// </summary>
        private int ReadAnimation(BinaryReader reader, bool deformed)
        {
            int nodeCount = ReadCount(reader, 1, MaximumNodes, "animation node");
            var depths = new int[nodeCount];
            for (int i = 0; i < nodeCount; ++i)
            {
                var node = new Node { Name = ReadAnimationName(reader), Parent = reader.ReadInt32() };
                // Only an earlier parent may be referenced, which rules out cycles and guarantees
                // parent-first order.
                if (node.Parent < -1 || node.Parent >= i)
                    throw new InvalidDataException("Animation nodes must reference an earlier parent; cycles are not allowed.");
                // Depth is the parent's depth plus one. For example, in a chain of nodes 0, 1 and
                // 2, node 2 has depth 2. Chains deeper than 128 are rejected.
                depths[i] = node.Parent >= 0 ? depths[node.Parent] + 1 : 0;
                if (depths[i] > 128)
                    throw new InvalidDataException("The animation hierarchy is too deep.");
                // The rotation must be a unit quaternion, and each scale axis must be at least
                // 0.000001 in magnitude.
                node.Position = ReadFloats(reader, 3, 10000f); node.Rotation = ReadFloats(reader, 4, 1.001f);
                ValidateQuaternion(node.Rotation, 0);
                node.Scale = ReadFloats(reader, 3, 10000f);
                for (int axis = 0; axis < 3; ++axis)
                    if (Math.Abs(node.Scale[axis]) < 0.000001f)
                        throw new InvalidDataException("A model bind transform has zero scale.");
                Nodes.Add(node);
            }
            // When called from Read, the parts already exist, so their node references are checked
            // against the new node list. ReadMotion has no parts, so this loop does nothing there.
            foreach (Part part in Parts)
                if (part.NodeIndex < 0 || part.NodeIndex >= nodeCount)
                    throw new InvalidDataException("A mesh references an invalid animation node.");

            int clipCount = ReadCount(reader, deformed ? 0 : 1, MaximumClips, "animation clip");
            int animationKeys = 0;
            var animationNames = new HashSet<string>(StringComparer.Ordinal);
            for (int clipIndex = 0; clipIndex < clipCount; ++clipIndex)
            {
                // Duration must lie between 0.000001 and 86400, and it also bounds every key time
                // in the clip.
                var clip = new Clip { Name = ReadAnimationName(reader), Duration = ReadFinite(reader, 0.000001f, 86400f) };
                if (!animationNames.Add(clip.Name)) throw new InvalidDataException("Animation clip names must be unique.");
                // Each node may be targeted by at most one channel per clip.
                int channelCount = ReadCount(reader, deformed ? 0 : 1, nodeCount, "animation channel");
                var nodes = new HashSet<int>();
                for (int i = 0; i < channelCount; ++i)
                {
                    var channel = new Channel { NodeIndex = reader.ReadInt32() };
                    if (channel.NodeIndex < 0 || channel.NodeIndex >= nodeCount || !nodes.Add(channel.NodeIndex))
                        throw new InvalidDataException("Invalid or duplicate animation channel target.");
                    channel.PositionKeys = ReadTrack(reader, 3, false, clip.Duration, ref animationKeys);
                    channel.RotationKeys = ReadTrack(reader, 4, true, clip.Duration, ref animationKeys);
                    channel.ScaleKeys = ReadTrack(reader, 3, false, clip.Duration, ref animationKeys);
                    if (channel.PositionKeys == null && channel.RotationKeys == null && channel.ScaleKeys == null)
                        throw new InvalidDataException("An animation channel has no keys.");
                    clip.Channels.Add(channel);
                }
                Clips.Add(clip);
            }
            if (!deformed)
                RecalculateRestBounds();
            return animationKeys;
        }

        /// <summary>
        /// Returns null when a track has zero keys, and in that case reads nothing further for it.
        /// Otherwise it reads an interpolation mode from 0 to 2, the key times, the values, and,
        /// for mode 2, the in and out tangents.
        /// </summary>
        private static Track ReadTrack(BinaryReader reader, int components, bool quaternion, float duration, ref int totalKeys)
        {
            int keys = ReadCount(reader, 0, 100000, "animation key");
            if (keys == 0) return null;
            if ((totalKeys += keys) > MaximumAnimationKeys)
                throw new InvalidDataException("Too many animation keys.");
            int interpolation = ReadCount(reader, 0, 2, "interpolation");
            // Each key needs a 4-byte time plus its components, tripled for cubic tangents. For
            // example, 10 quaternion keys with cubic interpolation need 10 × (1 + 12) × 4 = 520
            // bytes.
            if ((long)keys * (1 + components * (interpolation == 2 ? 3 : 1)) * 4 > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Truncated animation keys.");
            var track = new Track { Interpolation = interpolation, Times = new float[keys] };
            // Starting at -1 lets the first key sit at time 0 while still forcing strictly
            // increasing times.
            float previous = -1f;
            for (int i = 0; i < keys; ++i)
            {
                float time = ReadFinite(reader, 0f, duration);
                if (time <= previous) throw new InvalidDataException("Animation key times must strictly increase.");
                track.Times[i] = previous = time;
            }
            // Quaternion components are limited to ±1.001 and then unit-checked per key. Other
            // values are limited to ±10000.
            track.Values = ReadFloats(reader, keys * components, quaternion ? 1.001f : 10000f);
            if (quaternion)
                for (int i = 0; i < keys; ++i) ValidateQuaternion(track.Values, i * 4);
            if (interpolation == 2)
            {
                track.InTangents = ReadFloats(reader, keys * components, 1000000f);
                track.OutTangents = ReadFloats(reader, keys * components, 1000000f);
            }
            return track;
        }

        private static void ValidateQuaternion(float[] values, int offset)
        {
            float length = 0f;
            // Compares the squared length with 1, using a tolerance of 0.002.
            for (int i = 0; i < 4; ++i) length += values[offset + i] * values[offset + i];
            if (Math.Abs(length - 1f) > 0.002f)
                throw new InvalidDataException("An animation rotation is not a unit quaternion.");
        }

        private static float[] ReadFloats(BinaryReader reader, int count, float maximum)
        {
            var values = new float[count];
            for (int i = 0; i < count; ++i) values[i] = ReadFinite(reader, -maximum, maximum);
            return values;
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int minimum, int maximum, string kind)
        {
            int count = reader.ReadInt32();
            if (count < minimum || count > maximum) throw new InvalidDataException("Invalid " + kind + " count.");
            return count;
        }

        private static string ReadAnimationName(BinaryReader reader)
        {
            int length = ReadCount(reader, 1, 256, "animation name byte");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new InvalidDataException("Truncated animation name.");
            // The strict decoder throws DecoderFallbackException on invalid UTF-8 instead of
            // inserting replacement characters.
            string value = new UTF8Encoding(false, true).GetString(bytes);
            foreach (char character in value) if (char.IsControl(character)) throw new InvalidDataException("Invalid animation name.");
            return value;
        }

        /// <summary>Evaluates a clamped track. Quaternion results are normalised.</summary>
        internal static void EvaluateTrack(Track track, float time, float[] destination, int components, bool quaternion = false)
        {
            // A null track leaves destination unchanged. Destination needs at least as many
            // entries as components.
            if (track == null) return;
            var times = track.Times;
            int last = times.Length - 1, low = 0, high = last;
            // Times before the first key or after the last key clamp to that key (low equals
            // high). Otherwise a binary search finds the bracketing pair. For example, times 0, 1,
            // 2 and time 1.5 give low 1, high 2 and amount 0.5.
            if (time <= times[0]) high = 0;
            else if (time >= times[last]) low = last;
            else while (high - low > 1) { int middle = (low + high) / 2; if (times[middle] <= time) low = middle; else high = middle; }
            int a = low * components, b = high * components;
            // Clamped samples and step interpolation copy the lower key unchanged. For quaternions
            // that copy skips normalisation.
            if (low == high || track.Interpolation == 1)
            { Array.Copy(track.Values, a, destination, 0, components); return; }
            float span = times[high] - times[low];
            float amount = (time - times[low]) / span;
            if (track.Interpolation == 2)
            {
                float u2 = amount * amount, u3 = u2 * amount;
                for (int i = 0; i < components; ++i)
                    destination[i] = (2f * u3 - 3f * u2 + 1f) * track.Values[a + i] + (u3 - 2f * u2 + amount) * span * track.OutTangents[a + i]
                                     + (-2f * u3 + 3f * u2) * track.Values[b + i] + (u3 - u2) * span * track.InTangents[b + i];
            }
            else if (quaternion)
            {
                float dot = 0f;
                for (int i = 0; i < 4; ++i) dot += track.Values[a + i] * track.Values[b + i];
                // When the dot product is negative, the second quaternion is negated so the blend
                // follows the shorter arc.
                float sign = dot < 0f ? -1f : 1f; dot = Math.Abs(dot);
                float left = 1f - amount, right = amount;
                // For nearly parallel quaternions the linear weights are kept, which avoids
                // dividing by a sine close to zero.
                if (dot < 0.9995f)
                {
                    double theta = Math.Acos(Math.Min(1f, dot)), sine = Math.Sin(theta);
                    left = (float)(Math.Sin((1f - amount) * theta) / sine); right = (float)(Math.Sin(amount * theta) / sine);
                }
                for (int i = 0; i < 4; ++i) destination[i] = left * track.Values[a + i] + right * sign * track.Values[b + i];
            }
            else
                for (int i = 0; i < components; ++i)
                    destination[i] = track.Values[a + i] + amount * (track.Values[b + i] - track.Values[a + i]);
            // Normalisation also covers quaternions produced by the Hermite path. A result of
            // near-zero length falls back to the lower key.
            if (quaternion)
            {
                double length = 0.0;
                for (int i = 0; i < 4; ++i) length += destination[i] * destination[i];
                if (length < 0.000000000001)
                { Array.Copy(track.Values, a, destination, 0, 4); return; }
                float reciprocal = (float)(1d / Math.Sqrt(length));
                for (int i = 0; i < 4; ++i) destination[i] *= reciprocal;
            }
        }

        /// <summary>Recomputes rest bounds after composing the static node transforms.</summary>
        private void RecalculateRestBounds()
        {
            // Each entry is a 3x4 row-major world matrix. Its columns are the rotated axes scaled
            // by the node's scale, and its last column is the translation. Parents precede
            // children, so composed[node.Parent] is always filled before it is used.
            float[][] composed = new float[Nodes.Count][];
            for (int i = 0; i < Nodes.Count; ++i)
            {
                Node node = Nodes[i];
                float[] q = node.Rotation, s = node.Scale, p = node.Position;
                float x = q[0], y = q[1], z = q[2], w = q[3];
                float[] local = {
                    (1f - 2f * y * y - 2f * z * z) * s[0], (2f * x * y - 2f * z * w) * s[1], (2f * x * z + 2f * y * w) * s[2], p[0],
                    (2f * x * y + 2f * z * w) * s[0], (1f - 2f * x * x - 2f * z * z) * s[1], (2f * y * z - 2f * x * w) * s[2], p[1],
                    (2f * x * z - 2f * y * w) * s[0], (2f * y * z + 2f * x * w) * s[1], (1f - 2f * x * x - 2f * y * y) * s[2], p[2] };
                if (node.Parent >= 0)
                {
                    float[] parent = composed[node.Parent], result = new float[12];
                    for (int r = 0; r < 3; ++r)
                        for (int c = 0; c < 4; ++c)
                            result[r * 4 + c] = parent[r * 4 + 0] * local[0 * 4 + c] + parent[r * 4 + 1] * local[1 * 4 + c]
                                              + parent[r * 4 + 2] * local[2 * 4 + c] + (c == 3 ? parent[r * 4 + 3] : 0f);
                    local = result;
                }
                // The composed matrices must be finite.
                foreach (float value in local) if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Invalid composed model transform.");
                composed[i] = local;
            }
            // The bounds are reset, so any values from Read's raw positions are replaced.
            for (int axis = 0; axis < 3; ++axis) { Minimum[axis] = float.MaxValue; Maximum[axis] = float.MinValue; }
            foreach (Part part in Parts)
            {
                // Unskinned parts use their node's world matrix. Skinned parts ignore that matrix
                // and use only their bone matrices.
                float[] mesh = composed[part.NodeIndex], vertices = part.Vertices;
                float[][] skinMatrices = null;
                if (part.Skin != null)
                {
                    skinMatrices = new float[part.Skin.BoneNodes.Length][];
                    for (int bone = 0; bone < skinMatrices.Length; ++bone)
                    {
                        float[] node = composed[part.Skin.BoneNodes[bone]], bind = part.Skin.BindPoses[bone];
                        float[] matrix = new float[12];
                        for (int r = 0; r < 3; ++r)
                            for (int c = 0; c < 4; ++c)
                                matrix[r * 4 + c] = node[r * 4 + 0] * bind[0 + c] + node[r * 4 + 1] * bind[4 + c] + node[r * 4 + 2] * bind[8 + c] + node[r * 4 + 3] * bind[12 + c];
                        skinMatrices[bone] = matrix;
                    }
                }
                int influenceOffset = 0;
                for (int vertexIndex = 0; vertexIndex < vertices.Length / 6; ++vertexIndex)
                {
                    int offset = vertexIndex * 6;
                    float px = vertices[offset], py = vertices[offset + 1], pz = vertices[offset + 2];
                    // Adds each morph target's position delta scaled by its default weight before
                    // any transform is applied.
                    foreach (MorphTarget target in part.MorphTargets)
                    {
                        px += target.PositionDeltas[vertexIndex * 3] * target.DefaultWeight;
                        py += target.PositionDeltas[vertexIndex * 3 + 1] * target.DefaultWeight;
                        pz += target.PositionDeltas[vertexIndex * 3 + 2] * target.DefaultWeight;
                    }
                    for (int axis = 0; axis < 3; ++axis)
                    {
                        int row = axis * 4;
                        float value = 0f;
                        if (skinMatrices == null)
                            value = mesh[row] * px + mesh[row + 1] * py + mesh[row + 2] * pz + mesh[row + 3];
                        else
                        {
                            for (int influence = 0; influence < part.Skin.InfluenceCounts[vertexIndex]; ++influence)
                            {
                                int index = influenceOffset + influence;
                                float[] bone = skinMatrices[part.Skin.BoneIndices[index]];
                                // Blends the bone-transformed positions using the vertex's
                                // validated weights, which sum to 1.
                                value += (bone[row] * px + bone[row + 1] * py + bone[row + 2] * pz + bone[row + 3]) * part.Skin.Weights[index];
                            }
                        }
                        // Every transformed coordinate must be finite and within ±10000.
                        if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 10000f)
                            throw new InvalidDataException("Animated model rest bounds exceed 10 km.");
                        Minimum[axis] = Math.Min(Minimum[axis], value);
                        Maximum[axis] = Math.Max(Maximum[axis], value);
                    }
                    // Advances through the flat influence arrays in the same per-vertex order that
                    // ReadDeformations validated.
                    if (part.Skin != null) influenceOffset += part.Skin.InfluenceCounts[vertexIndex];
                }
            }
        }
    }
}
