/*
 * Reads morph-target metadata straight from an FBX file, binary or ASCII, so that authored default
 * weights and per-control-point full-strength masks can be applied to morphs loaded by another
 * importer. Read first parses the file with a filter that keeps only object, connection and
 * global-settings records. It then links blend-shape channels to their shape and mesh geometry
 * through the object connections. If any channel carries a non-trivial mask, it parses the file a
 * second time to pull the control-point and index arrays of just those geometries. Masks are keyed
 * by scaled control-point position, so ApplyMask matches importer vertices by exact position and
 * scales their morph deltas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Globalization;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>
    /// Bounded forward-reference parser that extracts exact full-strength masks from FBX6/FBX7 metadata.
    /// AssimpNetter retains shapes and positional weights, but not the authored FullWeights control-point mask.
    /// </summary>
    internal sealed class FbxMorphMetadata
    {
        /// <summary>
        /// Upper bound on element records read by one parser instance, counted for every
        /// declaration met, kept or skipped.
        /// </summary>
        private const int MaximumElements = 200000;
        /// <summary>
        /// Longest string, in bytes for binary and characters for ASCII, accepted for a kept
        /// property value.
        /// </summary>
        private const int MaximumText = 4096;
        /// <summary>
        /// One entry per blend-shape channel that has exactly one connected Shape geometry, filled
        /// by Connect.
        /// </summary>
        private readonly List<Target> targets = new List<Target>();

        /// <summary>
        /// Generic parsed record: Values holds long, double, string or double[] entries in file
        /// order, and Children holds the nested records that passed the Keep filter.
        /// </summary>
        private sealed class Element
        {
            internal string Name;
            internal readonly List<object> Values = new List<object>();
            internal readonly List<Element> Children = new List<Element>();
            /// <summary>
            /// Returns null both when the index is past the end and when the value there is not a
            /// string.
            /// </summary>
            internal string Text(int index) { return index < Values.Count ? Values[index] as string : null; }
        }

        private sealed class Target
        {
            /// <summary>
            /// Default weight as a fraction: a DeformPercent of 25 becomes 0.25.
            /// </summary>
            internal float Weight;
            /// <summary>
            /// MeshId stays 0 until a Mesh geometry is found through the connections, and Read
            /// looks it up in the second parse only for masked targets.
            /// </summary>
            internal long MeshId, ShapeId;
            /// <summary>
            /// Holds both the mesh geometry name and the names of every Model it is connected into,
            /// so Find can match either the mesh or the node name.
            /// </summary>
            internal readonly HashSet<string> MeshNames = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Holds the bare shape name and the channel-qualified name, so a lookup by either
            /// succeeds.
            /// </summary>
            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Keys of the form model name, '*', then the geometry's position in that model's
            /// geometry list, for example "Body*0".
            /// </summary>
            internal readonly HashSet<string> Channels = new HashSet<string>(StringComparer.Ordinal);
            internal double[] Mask;                                   // control-point FullWeights, percent
            /// <summary>
            /// Name of the last Mesh geometry seen for this target, possibly empty; IsChannelTarget
            /// treats empty as matching any mesh.
            /// </summary>
            internal string GeometryName;
            /// <summary>
            /// Mask factors in 0..1 keyed by exact scaled control-point position, built only when
            /// Mask is non-null.
            /// </summary>
            internal Dictionary<Vector3, float> MaskByPosition;
        }

        internal static FbxMorphMetadata Read(string path, bool automaticUnits)
        {
            // First pass: a null id set keeps Geometry records but none of their Vertices or
            // Indexes arrays.
            List<Element> roots = ReadElements(path, null);
            FbxMorphMetadata metadata = new FbxMorphMetadata(); metadata.Connect(roots);
            // Only targets with a real mask need the expensive second parse; a single FullWeights
            // value of 100 counts as no mask.
            Target[] masked = metadata.targets.Where(t => t.Mask != null).ToArray();
            if (masked.Length != 0)
            {
                // Both the mesh geometry and the shape geometry of each masked target are needed:
                // the mesh for positions, the shape for its control-point indexes.
                HashSet<long> ids = new HashSet<long>(masked.SelectMany(t => new[] { t.MeshId, t.ShapeId }));
                // Second pass re-reads the file, this time keeping the arrays of the selected
                // geometries.
                List<Element> detailed = ReadElements(path, ids);
                Dictionary<long, Element> geometry = detailed.Where(e => e.Name == "Objects").SelectMany(e => e.Children)
                    .Where(e => e.Name == "Geometry").ToDictionary(e => Integer(e.Values[0]));
                // Searches the Properties70 blocks under GlobalSettings for the UnitScaleFactor
                // property; its value sits at index 4 after the name, type and flag fields.
                Element global = roots.Where(e => e.Name == "GlobalSettings").SelectMany(e => e.Children)
                    .SelectMany(e => e.Children).FirstOrDefault(e => e.Name == "P" && e.Text(0) == "UnitScaleFactor");
                // With automatic units the positions are multiplied by UnitScaleFactor times 0.01:
                // a factor of 1 gives 0.01 and a factor of 100 gives 1; without it, or with no
                // property found, the factor is 1 or 0.01 respectively.
                float scale = automaticUnits ? (float)((global != null && global.Values.Count > 4 ? Number(global.Values[4]) : 1) * .01) : 1;
                foreach (Target target in masked)
                {
                    // Vertices is a flat x,y,z list, and Indexes pairs one-to-one with the
                    // FullWeights entries of the channel.
                    double[] controls = Array(geometry[target.MeshId].Children.FirstOrDefault(e => e.Name == "Vertices"));
                    double[] indices = Array(geometry[target.ShapeId].Children.FirstOrDefault(e => e.Name == "Indexes"));
                    // A mask whose length differs from the shape's index list cannot be paired
                    // entry by entry, so it is rejected rather than truncated.
                    if (controls.Length == 0 || controls.Length % 3 != 0 || indices.Length != target.Mask.Length)
                        throw Error("full-weight masks do not match their shape control points");
                    // Maps control-point index to mask factor; FullWeights is in percent, so 50
                    // becomes 0.5.
                    Dictionary<int, float> raw = new Dictionary<int, float>();
                    for (int i = 0; i < indices.Length; i++)
                    {
                        // Each index must be a whole number inside the control-point range, and
                        // each weight a finite percent from 0 to 100.
                        if (indices[i] != Math.Floor(indices[i]) || indices[i] < 0 || indices[i] >= controls.Length / 3
                            || !Finite(target.Mask[i]) || target.Mask[i] < 0 || target.Mask[i] > 100) throw Error("invalid morph control-point mask");
                        int ix = (int)indices[i]; if (raw.ContainsKey(ix)) throw Error("duplicate shape control point");
                        raw.Add(ix, (float)(target.Mask[i] / 100.0));
                    }
                    target.MaskByPosition = new Dictionary<Vector3, float>();
                    // Every control point of the mesh gets an entry; points the shape does not
                    // list get factor 1, leaving their deltas unchanged.
                    for (int ix = 0; ix < controls.Length / 3; ix++)
                    {
                        Vector3 position = new Vector3((float)controls[ix*3], (float)controls[ix*3+1], (float)controls[ix*3+2]) * scale;
                        if (!raw.TryGetValue(ix, out float weight)) weight = 1;
                        // Two control points at the same scaled position can share an entry only
                        // if their factors are equal, because ApplyMask cannot tell them apart.
                        if (target.MaskByPosition.TryGetValue(position, out float existing) && existing != weight)
                            throw Error("coincident control points have different morph masks; export this model as GLB to preserve unambiguous vertex bindings");
                        target.MaskByPosition[position] = weight;
                    }
                }
            }
            return metadata;
        }
        /// <summary>
        /// True unless the value is NaN or an infinity.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Chooses the binary or ASCII parser for one read of the file; the geometry set, when not
        /// null, names the Geometry ids whose arrays should be kept.
        /// </summary>
        private static List<Element> ReadElements(string path, HashSet<long> geometry)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Files over 256 MiB (1 << 28 bytes) are refused before any parsing.
                if (stream.Length > 1L << 28) throw Error("source exceeds the metadata read budget");
                byte[] header = new byte[23];
                int read = stream.Read(header, 0, header.Length);
                // Rewinds after peeking so each parser starts from the beginning; the binary
                // parser then seeks past the 23-byte header itself.
                stream.Position = 0;
                // The binary format is recognised only by the full 23-byte magic header;
                // everything else is parsed as ASCII.
                if (read == 23 && Encoding.ASCII.GetString(header) == "Kaydara FBX Binary  \0\x1a\0")
                    return new BinaryMetadata(stream, geometry).Read();
                // The reader detects a byte-order mark and leaves the stream open, since the
                // enclosing using disposes it.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1 << 16, true))
                    return new TextMetadata(reader, geometry).Read();
            }
        }
        /// <summary>
        /// Throws through Find when the target is missing or ambiguous rather than returning a
        /// default.
        /// </summary>
        internal float DefaultWeight(string meshName, string nodeName, string targetName) { return Find(meshName, nodeName, targetName).Weight; }
        /// <summary>
        /// Tests whether a channel key built in Connect belongs to a target attached to this node,
        /// and to this mesh when the target has a geometry name.
        /// </summary>
        internal bool IsChannelTarget(string channel, string meshName, string nodeName)
        {
            return targets.Any(t => t.Channels.Contains(channel) && t.MeshNames.Contains(nodeName ?? "")
                                    && (string.IsNullOrEmpty(t.GeometryName) || t.GeometryName == meshName));
        }

        /// <summary>
        /// Matches by target name plus either the mesh or the node name, with null names treated as
        /// empty; zero or several matches throw.
        /// </summary>
        private Target Find(string meshName, string nodeName, string targetName)
        {
            Target[] matches = targets.Where(t => t.Names.Contains(targetName) && (t.MeshNames.Contains(meshName ?? "") || t.MeshNames.Contains(nodeName ?? ""))).ToArray();
            if (matches.Length != 1) throw Error("cannot uniquely match morph target '" + targetName + "' to its authored mesh/channel");
            return matches[0];
        }

        /// <summary>
        /// Each delta array is flat x,y,z per vertex and is scaled in place, vertex i by the factor
        /// found for positions[i]; null delta arrays are skipped.
        /// </summary>
        internal void ApplyMask(string meshName, string nodeName, string targetName, IList<Vector3> positions, params float[][] deltas)
        {
            Target target = Find(meshName, nodeName, targetName);
            // Unmasked targets are left untouched.
            if (target.MaskByPosition == null) return;
            for (int i = 0; i < positions.Count; i++)
            {
                // Lookup is by exact Vector3 equality, so positions must come out of the importer
                // with the same scaled floats as the metadata.
                if (!target.MaskByPosition.TryGetValue(positions[i], out float factor))
                    throw Error("parser vertices cannot be matched exactly to authored morph-mask control points; export uncompressed GLB");
                foreach (float[] delta in deltas) if (delta != null) for (int c = 0; c < 3; c++) delta[i * 3 + c] *= factor;
            }
        }

        /// <summary>
        /// Builds the target list from the first-pass records by walking the object-to-object
        /// connection graph: channel to its Shape geometry, channel to BlendShape deformer,
        /// deformer to Mesh geometry, and Mesh geometry to Model.
        /// </summary>
        private void Connect(List<Element> roots)
        {
            // Objects are indexed by their first value; a declaration needs at least three values
            // (id, name and class) because later lookups read the class at index 2.
            Dictionary<long, Element> objects = new Dictionary<long, Element>();
            foreach (Element obj in roots.Where(e => e.Name == "Objects").SelectMany(e => e.Children))
            {
                if (obj.Values.Count < 3) throw Error("incomplete object declaration");
                long id = Integer(obj.Values[0]);
                if (objects.ContainsKey(id)) throw Error("duplicate object identifier");
                objects.Add(id, obj);
            }
            // For a connection whose values are "OO", a, b: parents[a] lists b and children[b]
            // lists a, each list without duplicates.
            var parents = new Dictionary<long, List<long>>();
            var children = new Dictionary<long, List<long>>();
            var shapes = new Dictionary<long, List<long>>();
            foreach (Element connection in roots.Where(e => e.Name == "Connections").SelectMany(e => e.Children))
            {
                // Only object-to-object connections matter; property connections are ignored.
                if (connection.Text(0) != "OO") continue;
                if (connection.Values.Count < 3) throw Error("incomplete object connection");
                long parent = Integer(connection.Values[1]), child = Integer(connection.Values[2]);
                if (!parents.TryGetValue(parent, out List<long> up)) parents.Add(parent, up = new List<long>());
                if (!up.Contains(child)) up.Add(child);
                if (!children.TryGetValue(child, out List<long> down)) children.Add(child, down = new List<long>());
                if (!down.Contains(parent)) down.Add(parent);
                // Records, per Model, the Geometry objects that are not of class Shape in the
                // order their connections appear; the channel keys use positions in this list.
                if (objects.TryGetValue(parent, out Element shapeObject) && shapeObject.Name == "Geometry" && shapeObject.Text(2) != "Shape"
                    && objects.TryGetValue(child, out Element meshObject) && meshObject.Name == "Model")
                {
                    if (!shapes.TryGetValue(child, out List<long> meshShapes)) shapes.Add(child, meshShapes = new List<long>());
                    if (!meshShapes.Contains(parent)) meshShapes.Add(parent);
                }
            }
            foreach (var channelObject in objects.Where(p => p.Value.Name == "Deformer" && p.Value.Text(2) == "BlendShapeChannel"))
            {
                // Down lists objects connected into the channel whose class is Shape.
                KeyValuePair<long, Element>[] shapeObjects = Down(channelObject.Key, "Shape").ToArray();
                // Channels with no Shape geometry produce no target.
                if (shapeObjects.Length == 0) continue;
                double[] fullWeights = Array(channelObject.Value.Children.FirstOrDefault(e => e.Name == "FullWeights"));
                // More than one Shape per channel would need in-between blending, which this
                // reader does not model, so it throws.
                if (shapeObjects.Length != 1)
                    throw Error("progressive/in-between blend shapes are not supported; export independent full-strength morph targets");
                Element defaultElement = channelObject.Value.Children.FirstOrDefault(e => e.Name == "DeformPercent");
                Element defaultProperty = channelObject.Value.Children.Where(e => e.Name == "Properties70").SelectMany(e => e.Children)
                        .FirstOrDefault(e => e.Name == "P" && e.Text(0) == "DeformPercent");
                // A DeformPercent record takes priority over the Properties70 property, whose
                // value is at index 4; with neither the default weight is 0.
                double deform = defaultElement != null && defaultElement.Values.Count > 0 ? Number(defaultElement.Values[0]) : defaultProperty != null && defaultProperty.Values.Count > 4 ? Number(defaultProperty.Values[4]) : 0;
                if (double.IsNaN(deform) || double.IsInfinity(deform) || Math.Abs(deform) > 100000) throw Error("invalid default morph weight");
                Target target = new Target { Weight = (float)(deform / 100.0), ShapeId = shapeObjects[0].Key,
                    Mask = fullWeights.Length > 1 || (fullWeights.Length == 1 && Math.Abs(fullWeights[0] - 100) > .0001) ? fullWeights : null };
                string channelName = ObjectName(channelObject.Value.Text(1));
                string shapeName = ObjectName(shapeObjects[0].Value.Text(1));
                // Channel "Smile" with shape "SmileShape" yields names "SmileShape" and
                // "Smile.SmileShape"; a channel name already containing a dot is used as is, and
                // an empty one falls back to the shape name.
                target.Names.Add(shapeName); target.Names.Add(channelName.Length == 0 ? shapeName : (channelName.Contains(".") ? channelName : channelName + "." + shapeName));
                // The channel must be connected into at least one object; only those of class
                // BlendShape are followed.
                if (!parents.TryGetValue(channelObject.Key, out List<long> shapeParents)) throw Error("unconnected blend-shape channel");
                foreach (long verticesId in shapeParents)
                {
                    if (!objects.TryGetValue(verticesId, out Element vertices) || vertices.Text(2) != "BlendShape") continue;
                    if (!parents.TryGetValue(verticesId, out List<long> geometry)) continue;
                    foreach (long meshId in geometry)
                    {
                        if (!objects.TryGetValue(meshId, out Element meshObject) || meshObject.Text(2) != "Mesh") continue;
                        // A target must resolve to one mesh geometry, because its mask is bound to
                        // that mesh's control points.
                        if (target.MeshId != 0 && target.MeshId != meshId) throw Error("a masked target is shared across ambiguous source geometries");
                        target.MeshId = meshId;
                        string geometryName = ObjectName(meshObject.Text(1));
                        if (geometryName.Length > 0) target.MeshNames.Add(geometryName);
                        target.GeometryName = geometryName;
                        if (parents.TryGetValue(meshId, out List<long> parentIds))
                            foreach (long parentId in parentIds)
                                if (objects.TryGetValue(parentId, out Element modelObject) && modelObject.Name == "Model")
                                {
                                    string modelName = ObjectName(modelObject.Text(1));
                                    target.MeshNames.Add(modelName);
                                    // The channel key uses the mesh's position in the Model's
                                    // geometry list; if the mesh is not there, IndexOf gives -1
                                    // and the key ends in "*-1".
                                    if (shapes.TryGetValue(parentId, out List<long> modelShapes))
                                        target.Channels.Add(modelName + "*" + modelShapes.IndexOf(meshId));
                                }
                    }
                }
                targets.Add(target);
            }

            // Local helper over the captured children map: objects connected into the given id
            // whose class, at value index 2, equals the type.
            IEnumerable<KeyValuePair<long, Element>> Down(long parent, string type)
            {
                if (!children.TryGetValue(parent, out List<long> ids)) return Enumerable.Empty<KeyValuePair<long, Element>>();
                return ids.Where(id => objects.TryGetValue(id, out Element found) && found.Text(2) == type)
                    .Select(id => new KeyValuePair<long, Element>(id, objects[id]));
            }
        }
        /// <summary>
        /// Flattens a numeric record into one array: a binary array value is returned directly,
        /// ASCII arrays come from child "a" records concatenated in order, and otherwise the scalar
        /// values are parsed as numbers; a missing record yields an empty array.
        /// </summary>
        private static double[] Array(Element item)
        {
            if (item == null) return new double[0];
            if (item.Values.Count == 1 && item.Values[0] is double[] direct) return direct;
            return item.Children.Count > 0 ? item.Children.SelectMany(e => Array(e)).ToArray() : item.Values.Select(Number).ToArray();
        }
        /// <summary>
        /// Truncates at the first NUL character, then drops everything through the first "::", so
        /// "Model::Body" becomes "Body"; null yields an empty string.
        /// </summary>
        private static string ObjectName(string value)
        {
            value = value ?? "";
            int nul = value.IndexOf('\0');
            if (nul >= 0) value = value.Substring(0, nul);
            int separator = value.IndexOf("::", StringComparison.Ordinal);
            return separator < 0 ? value : value.Substring(separator + 2);
        }
        /// <summary>
        /// Binary integer values arrive as long; ASCII values arrive as text and are parsed with
        /// invariant culture.
        /// </summary>
        private static long Integer(object value)
        {
            if (value is long l) return l;
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) return parsed;
            throw Error("invalid object identifier");
        }
        /// <summary>
        /// Accepts a double directly or parses the value's invariant text form, so long values and
        /// numeric strings also succeed.
        /// </summary>
        private static double Number(object value)
        {
            if (value is double d) return d;
            if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return parsed;
            throw Error("invalid numeric property");
        }
        /// <summary>
        /// Every failure is reported as an InvalidDataException with a common prefix.
        /// </summary>
        private static InvalidDataException Error(string detail) { return new InvalidDataException("FBX morph metadata: " + detail + "."); }

        /// <summary>
        /// Parser for the binary layout: a tree of records, each with an end offset, property
        /// count, property byte length and name, skipping unwanted records by seeking to their end
        /// offset.
        /// </summary>
        private sealed class BinaryMetadata
        {
            private readonly Stream stream;
            private readonly BinaryReader reader;
            private readonly HashSet<long> geometry;
            /// <summary>
            /// Set from the version number; selects 64-bit instead of 32-bit record header words.
            /// </summary>
            private bool wide;
            private int elements;
            /// <summary>
            /// Running total of array elements across all arrays in this read, capped at 8,000,000.
            /// </summary>
            private int numbers;

            internal BinaryMetadata(Stream stream, HashSet<long> geometry)
            {
                this.stream = stream;
                this.geometry = geometry;
                this.reader = new BinaryReader(stream, Encoding.UTF8, true);
            }

            internal List<Element> Read()
            {
                // The version number is the 32-bit value right after the 23-byte magic header;
                // 7500 and above use 64-bit offsets.
                stream.Position = 23;
                wide = reader.ReadUInt32() >= 7500;
                List<Element> roots = new List<Element>();
                // Continues while a whole record header (3 words plus a name-length byte: 13 or 25
                // bytes) fits; an all-zero header marks the end of the top-level list.
                while (stream.Position + (wide ? 25 : 13) <= stream.Length)
                {
                    bool terminal;
                    Element root = Node(null, stream.Length, 0, out terminal);
                    if (terminal) break;
                    if (root != null) roots.Add(root);
                }
                return roots;
            }

            /// <summary>
            /// Reads one header word in the current width and rejects values that cannot be held as
            /// a non-negative long.
            /// </summary>
            private long Word()
            {
                ulong raw = wide ? reader.ReadUInt64() : reader.ReadUInt32();
                if (raw > long.MaxValue) throw Error("invalid binary offset");
                return (long)raw;
            }

            private Element Node(Element parent, long limit, int depth, out bool terminal)
            {
                // Nesting deeper than 32 levels or too many records overall stops the read before
                // any further allocation.
                if (depth > 32 || ++elements > MaximumElements) throw Error("object metadata exceeds its bounds");
                long end = Word(), count = Word(), length = Word();
                int nameLength = reader.ReadByte();
                // A record whose end offset is 0 is the null record that closes a list of
                // siblings.
                terminal = end == 0;
                if (terminal) return null;
                // The end offset must lie past the header and inside the parent, with room for the
                // name and the property bytes.
                if (end <= stream.Position || end > limit || nameLength + length > end - stream.Position)
                    throw Error("invalid binary element bounds");
                string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                bool keep = Keep(parent, name, geometry);
                // Skipped records are passed over by seeking, so their properties and children are
                // never decoded.
                if (!keep) { stream.Position = end; return null; }
                if (count > 64 || length > 1 << 26) throw Error("excessive selected metadata properties");
                Element item = new Element { Name = name };
                // Properties must end exactly at the declared property length, checked once all of
                // them are read.
                long properties = stream.Position + length;
                for (int i = 0; i < count; i++) ReadValue(item, properties);
                if (stream.Position != properties) throw Error("invalid binary property length");
                // Children fill the rest of the record up to its end offset; a null child record
                // ends the list early.
                while (stream.Position < end)
                {
                    Element child = Node(item, end, depth + 1, out bool childTerminal);
                    if (child != null) item.Children.Add(child);
                    if (childTerminal) break;
                }
                if (stream.Position != end) throw Error("invalid binary child bounds");
                return item;
            }

            /// <summary>
            /// Decodes one typed property: integer types become long, float types become double,
            /// strings are bounded by the element, and arrays become double[].
            /// </summary>
            private void ReadValue(Element item, long limit)
            {
                char type = (char)reader.ReadByte();
                object value;
                switch (type)
                {
                    case 'Y': value = (long)reader.ReadInt16(); break;
                    case 'C': value = (long)reader.ReadByte(); break;
                    case 'I': value = (long)reader.ReadInt32(); break;
                    case 'L': value = reader.ReadInt64(); break;
                    case 'F': value = (double)reader.ReadSingle(); break;
                    case 'D': value = reader.ReadDouble(); break;
                    case 'S':
                        uint stringLength = reader.ReadUInt32();
                        // A string may be at most MaximumText bytes and must not run past the
                        // property area.
                        if (stringLength > MaximumText || stringLength > limit - stream.Position) throw Error("invalid metadata string length");
                        value = Encoding.UTF8.GetString(reader.ReadBytes((int)stringLength)); break;
                    case 'd': case 'f': case 'i':
                    {
                        // Array header: element count, encoding (0 raw, 1 deflate-compressed) and
                        // stored byte length.
                        int count = reader.ReadInt32(), encoding = reader.ReadInt32(), compressed = reader.ReadInt32();
                        // Counts are capped per array and across the read, and the stored length
                        // must fit inside the property area.
                        if (count < 0 || count > 6000000 || (numbers += count) > 8000000 || compressed < 0 || compressed > 1 << 26 || compressed > limit - stream.Position || encoding < 0 || encoding > 1)
                            throw Error("invalid or excessive metadata numeric array");
                        byte[] stored = reader.ReadBytes(compressed);
                        // Element width is 8 bytes for 'd' and 4 for 'f' and 'i'.
                        byte[] data = new byte[count * (type == 'd' ? 8 : 4)];
                        if (encoding == 0)
                        {
                            if (stored.Length != data.Length) throw Error("invalid uncompressed array length");
                            data = stored;
                        }
                        else
                        {
                            // Compressed data is a zlib wrapper: the first two header bytes must
                            // pass the divisible-by-31 check with no preset dictionary, and the
                            // 2-byte header and 4-byte checksum trailer are stripped before
                            // inflating the raw deflate stream.
                            if (stored.Length < 6 || (((stored[0] << 8) + stored[1]) % 31) != 0 || (stored[1] & 0x20) != 0)
                                throw Error("invalid compressed array header");
                            using (MemoryStream source = new MemoryStream(stored, 2, stored.Length - 6))
                            using (DeflateStream inflate = new DeflateStream(source, CompressionMode.Decompress))
                            {
                                int offset = 0, cursor;
                                while (offset < data.Length && (cursor = inflate.Read(data, offset, data.Length - offset)) > 0) offset += cursor;
                                // Output must fill the array exactly with nothing left over.
                                if (offset != data.Length || inflate.ReadByte() != -1) throw Error("invalid decompressed array length");
                            }
                        }
                        double[] numbersValue = new double[count];
                        for (int i = 0; i < count; i++)
                            numbersValue[i] = type == 'd' ? BitConverter.ToDouble(data, i * 8)
                                : (type == 'f' ? BitConverter.ToSingle(data, i * 4) : BitConverter.ToInt32(data, i * 4));
                        item.Values.Add(numbersValue);
                        return;
                    }
                    // Boolean, raw and other property types are rejected, but only for records
                    // that passed the Keep filter.
                    default: throw Error("unsupported selected metadata property type");
                }
                if (stream.Position > limit) throw Error("binary property exceeds element bounds");
                item.Values.Add(value);
            }
        }

        /// <summary>
        /// Shared filter for both parsers: decides from the parent record, already holding its
        /// values, whether a record is kept.
        /// </summary>
        private static bool Keep(Element parent, string name, HashSet<long> geometry)
        {
            // At top level only object, connection and global-settings sections are kept.
            if (parent == null) return name == "Objects" || name == "Connections" || name == "GlobalSettings";
            if (parent.Name == "Objects") return name == "Geometry" || name == "Model" || name == "Deformer";
            if (parent.Name == "Connections") return name == "C";
            if (parent.Name == "GlobalSettings") return name == "Properties70";
            // Vertices and Indexes are kept only for Geometry ids in the second-pass set; the id
            // is the parent's first value.
            if (parent.Name == "Geometry" && geometry != null && geometry.Contains(Integer(parent.Values[0]))) return name == "Vertices" || name == "Indexes";
            if (parent.Name == "Deformer" && parent.Text(2) == "BlendShapeChannel")
                return name == "DeformPercent" || name == "FullWeights" || name == "Properties70";
            // Properties70 keeps its P entries, and the numeric-array records keep their ASCII "a"
            // child.
            return (parent.Name == "Properties70" && name == "P") || ((parent.Name == "FullWeights" || parent.Name == "Vertices" || parent.Name == "Indexes") && name == "a");
        }

        /// <summary>
        /// Parser for the ASCII layout: "Name: values {children}" declarations, one per line, with
        /// ';' comments and quoted strings.
        /// </summary>
        private sealed class TextMetadata
        {
            private readonly TextReader reader;
            private readonly HashSet<long> geometry;
            private int elements;
            private int numbers;
            /// <summary>
            /// Holds a closing brace that ended a property list, so the enclosing Scope sees it on
            /// its next Token call.
            /// </summary>
            private string pending;

            internal TextMetadata(TextReader reader, HashSet<long> geometry)
            {
                this.reader = reader;
                this.geometry = geometry;
            }

            internal List<Element> Read()
            {
                return Scope(null, 0);
            }

            /// <summary>
            /// Reads declarations until the matching closing brace, or end of input at depth 0,
            /// returning only kept records.
            /// </summary>
            private List<Element> Scope(Element parent, int depth)
            {
                if (depth > 32) throw Error("ASCII metadata nesting is excessive");
                List<Element> roots = new List<Element>();
                while (true)
                {
                    string name = Token();
                    if (name == null)
                    {
                        if (depth != 0) throw Error("unterminated ASCII metadata");
                        return roots;
                    }
                    // Blank lines and comment lines arrive as "\n" tokens and are skipped between
                    // declarations.
                    if (name == "\n") continue;
                    if (name == "}")
                    {
                        if (depth == 0) throw Error("unexpected ASCII closing brace");
                        return roots;
                    }
                    // Every declaration needs a colon after its name.
                    if (++elements > MaximumElements || Token() != ":") throw Error("invalid ASCII element declaration");
                    bool keep = Keep(parent, name, geometry);
                    Element item = new Element { Name = name };
                    // Kept "a" records collect numbers directly into a double list instead of
                    // string values.
                    List<double> numeric = keep && name == "a" ? new List<double>() : null;
                    string token;
                    // Values run until a brace, or a line end except in "a" records, whose arrays
                    // may span lines.
                    while ((token = Token(keep)) != null && token != "{" && token != "}" && (token != "\n" || name == "a"))
                    {
                        // Values of skipped declarations are read without capture, and commas and
                        // line ends only separate values.
                        if (!keep || token == "," || token == "\n") continue;
                        if (numeric != null) { if (++numbers > 8000000 || numeric.Count >= 6000000) throw Error("ASCII numeric array exceeds its budget"); numeric.Add(Number(token)); }
                        else { if (item.Values.Count >= 64) throw Error("excessive ASCII metadata properties"); item.Values.Add(token); }
                    }
                    if (numeric != null) item.Values.Add(numeric.ToArray());
                    if (token == "{")
                    {
                        // Children of a skipped declaration are consumed by brace counting without
                        // building records.
                        if (keep) item.Children.AddRange(Scope(item, depth + 1));
                        else SkipScope();
                    }
                    else if (token == "}") pending = token;
                    if (keep) roots.Add(item);
                }
            }

            /// <summary>
            /// Consumes tokens after an opening brace until its matching closing brace, tracking
            /// nesting up to 128 levels.
            /// </summary>
            private void SkipScope()
            {
                int depth = 1;
                string token;
                while (depth > 0 && (token = Token(false)) != null)
                {
                    if (token == "{") { if (++depth > 128) throw Error("ASCII source nesting is excessive"); }
                    else if (token == "}") depth--;
                }
                if (depth != 0) throw Error("unterminated ASCII block");
            }

            /// <summary>
            /// Returns null at end of input, "\n" for a line end or a comment, single-character
            /// punctuation, or one value; with capture off it returns the placeholder "value"
            /// without building text.
            /// </summary>
            private string Token(bool capture = true)
            {
                if (pending != null) { string value = pending; pending = null; return value; }
                int data;
                while ((data = reader.Read()) >= 0 && char.IsWhiteSpace((char)data) && data != '\n') ;
                if (data < 0) return null;
                if (data == ';')
                {
                    while ((data = reader.Read()) >= 0 && data != '\n') ;
                    // A comment ending at end of input yields null rather than a line end.
                    return data < 0 ? null : "\n";
                }
                if (data == '\n') return "\n";
                if (data == ':' || data == ',' || data == '{' || data == '}') return ((char)data).ToString();
                StringBuilder text = capture ? new StringBuilder() : null;
                if (data == '"')
                {
                    while ((data = reader.Read()) >= 0 && data != '"')
                    {
                        // A backslash escapes only a quote or another backslash; any other
                        // backslash is kept literally.
                        if (data == '\\' && (reader.Peek() == '"' || reader.Peek() == '\\')) data = reader.Read();
                        if (capture) { if (text.Length >= MaximumText) throw Error("ASCII metadata string is too long"); text.Append((char)data); }
                    }
                    if (data < 0) throw Error("unterminated ASCII string");
                }
                else
                {
                    if (capture) text.Append((char)data);
                    int next;
                    // A bare token stops before whitespace, punctuation or a comment start, which
                    // stay unread for the next call.
                    while ((next = reader.Peek()) >= 0 && !char.IsWhiteSpace((char)next) && next != ':' && next != ',' && next != '{' && next != '}' && next != ';')
                    {
                        reader.Read();
                        if (capture) { if (text.Length >= MaximumText) throw Error("ASCII token is too long"); text.Append((char)next); }
                    }
                }
                return capture ? text.ToString() : "value";
            }
        }
    }
}
