/*
 * Builds the per-part deformation data for imported models and applies it to scene objects each
 * frame. It also holds two small helpers: one forwards pointer input and one splits mesh parts by
 * vertex position. ImportedDeformationPart.Prepare runs once per part. It writes bind poses, bone
 * weights and blend shapes into a Unity mesh and records rest-pose bounds for each bone and each
 * morph target. It marks the part for CPU skinning when any vertex has more than four influences.
 * ImportedDeformationInstance binds that shared data to one object. On each Update it computes
 * bone matrices in the object's local space, then either drives the SkinnedMeshRenderer with
 * weights and estimated bounds or rewrites its own mesh copy on the CPU. ImportedLampSurfaces
 * rewrites a model's part list by moving chosen triangles into new named parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Component that carries an imported part index on a game object.
    /// </summary>
    internal sealed class SPTVFXImportedDeformationMarker : MonoBehaviour
    {
        public int PartIndex;
    }

    /// <summary>
    /// Rest-pose data for one part, shared by every instance of that part. Per-bone arrays are
    /// parallel to BoneNodes, and per-target arrays are parallel to ShapeNames.
    /// </summary>
    internal sealed class ImportedDeformationPart
    {
        internal int PartIndex;
        internal int[] BoneNodes;
        internal Matrix4x4[] BindPoses;
        /// <summary>
        /// Box around the rest positions of the vertices each bone influences; an entry is only
        /// meaningful where ActiveBones is true.
        /// </summary>
        internal Bounds[] BoneBounds;
        /// <summary>
        /// Box around each morph target's position deltas, later scaled by the current weight to
        /// widen the bounds.
        /// </summary>
        internal Bounds[] MorphBounds;
        internal bool[] ActiveBones;
        internal Bounds MeshBounds;
        internal string[] ShapeNames = Array.Empty<string>();
        internal float[] DefaultWeights;
        /// <summary>
        /// Set only when the part needs CPU skinning; it keeps the raw part data that UpdateCpuMesh
        /// reads every frame.
        /// </summary>
        internal SPTVFXImportedModelData.Part CpuSource;

        internal bool CpuSkin
        {
            get => CpuSource != null;
        }

        /// <summary>
        /// Mutates the mesh: sets bind poses and bone weights and appends one blend shape per morph
        /// target. The mesh must already hold vertexCount vertices, or twice that when twoSided,
        /// with the back copy after the front copy.
        /// </summary>
        internal static ImportedDeformationPart Prepare(
            SPTVFXImportedModelData.Part part,
            int index,
            Mesh mesh,
            bool twoSided
        )
        {
            var prepared = new ImportedDeformationPart
            {
                PartIndex = index,
                MeshBounds = mesh.bounds,
                ShapeNames = part.MorphTargets
                    .Select(t => t.Name)
                    .ToArray(),
                DefaultWeights = part.MorphTargets
                    .Select(t => t.DefaultWeight)
                    .ToArray(),
                MorphBounds = new Bounds[part.MorphTargets.Count]
            };
            // Six floats per vertex: the position at offset 0 and the normal at offset 3.
            var vertexCount = part.Vertices.Length / 6;
            // Two-sided meshes repeat every vertex once, so each per-vertex array below is written
            // for two copies.
            var expandedVertices = twoSided ? 2 : 1;
            var skin = part.Skin;

            if (skin != null)
            {
                prepared.BoneNodes = skin.BoneNodes;
                prepared.BindPoses = new Matrix4x4[skin.BoneNodes.Length];
                prepared.BoneBounds = new Bounds[skin.BoneNodes.Length];
                var active = prepared.ActiveBones = new bool[skin.BoneNodes.Length];
                for (var i = 0; i < skin.BoneNodes.Length; i++)
                {
                    for (var row = 0; row < 4; row++)
                    {
                        for (var column = 0; column < 4; column++)
                        {
                            // Bind poses arrive as 16 floats per bone in row-major order, so
                            // element [row, column] is at row*4+column.
                            prepared.BindPoses[i][row, column] = skin.BindPoses[i][row * 4 + column];
                        }
                    }
                }
                // Influences are flattened: vertex v owns InfluenceCounts[v] consecutive entries
                // of BoneIndices and Weights, so a running offset walks them in vertex order.
                var influenceOffset = 0;
                for (var vertex = 0; vertex < vertexCount; vertex++)
                {
                    var offset = vertex * 6;
                    var position = ReadVector(part.Vertices, offset);
                    for (var i = 0; i < skin.InfluenceCounts[vertex]; i++, influenceOffset++)
                    {
                        var bone = skin.BoneIndices[influenceOffset];
                        // The first vertex found for a bone starts a zero-size box at its
                        // position, and later vertices grow it. Bones that no vertex references
                        // stay inactive and are skipped when bounds are built.
                        if (active[bone])
                        {
                            prepared.BoneBounds[bone].Encapsulate(position);
                        }
                        else
                        {
                            prepared.BoneBounds[bone] =
                                new Bounds(position, Vector3.zero);
                            active[bone] = true;
                        }
                    }
                }

                mesh.bindposes = prepared.BindPoses;
                using var counts = new Unity.Collections.NativeArray<byte>(
                    vertexCount * expandedVertices,
                    Unity.Collections.Allocator.Temp
                );
                using var weights = new Unity.Collections.NativeArray<BoneWeight1>(
                    skin.Weights.Length * expandedVertices,
                    Unity.Collections.Allocator.Temp
                );
                // Writes go through copies because using locals are read-only; a NativeArray copy
                // points at the same native buffer.
                var nativeCounts = counts;
                var nativeWeights = weights;
                // Both copies get identical weights. The second block starts after vertexCount
                // counts and Weights.Length weights, which keeps counts and weights aligned vertex
                // by vertex.
                for (var copy = 0; copy < expandedVertices; copy++)
                {
                    for (var vertex = 0; vertex < vertexCount; vertex++)
                    {
                        nativeCounts[copy * vertexCount + vertex] = skin.InfluenceCounts[vertex];
                    }

                    for (var weight = 0; weight < skin.Weights.Length; weight++)
                    {
                        nativeWeights[copy * skin.Weights.Length + weight] = new BoneWeight1
                        {
                            boneIndex = skin.BoneIndices[weight],
                            weight = skin.Weights[weight]
                        };
                    }
                }

                mesh.SetBoneWeights(counts, weights);

                // The instance sets the renderer to four bones per vertex, so a part with more
                // influences keeps its source data and is skinned in UpdateCpuMesh instead.
                if (skin.InfluenceCounts.Any(value => value > 4))
                {
                    prepared.CpuSource = part;
                }
            }
            else
            {
                // Without a skin, each vertex gets full weight on bone 0 under an identity bind
                // pose, so the same renderer path still works; the instance binds that bone to the
                // object itself.
                mesh.bindposes = new[] { Matrix4x4.identity };
                using var counts = new Unity.Collections.NativeArray<byte>(
                    vertexCount * expandedVertices,
                    Unity.Collections.Allocator.Temp
                );
                using var weights = new Unity.Collections.NativeArray<BoneWeight1>(
                    vertexCount * expandedVertices,
                    Unity.Collections.Allocator.Temp
                );
                var nativeCounts = counts;
                var nativeWeights = weights;
                for (var i = 0; i < vertexCount * expandedVertices; i++)
                {
                    nativeCounts[i] = 1;
                    nativeWeights[i] = new BoneWeight1 { boneIndex = 0, weight = 1f };
                }

                mesh.SetBoneWeights(counts, weights);
            }

            for (var i = 0; i < part.MorphTargets.Count; i++)
            {
                var target = part.MorphTargets[i];
                var positions = new Vector3[vertexCount * expandedVertices];
                var normals = target.NormalDeltas == null
                    ? null
                    : new Vector3[vertexCount * expandedVertices];
                var tangents = target.TangentDeltas == null
                    ? null
                    : new Vector3[vertexCount * expandedVertices];
                // positions covers both copies, and originalVertex folds back-copy vertices onto
                // their source delta. For example, with vertexCount 100, vertex 130 reads the
                // delta of vertex 30.
                for (var vertex = 0; vertex < positions.Length; vertex++)
                {
                    var originalVertex = vertex % vertexCount;
                    var offset = originalVertex * 3;
                    positions[vertex] = ReadVector(target.PositionDeltas, offset);
                    if (normals != null)
                    {
                        // Back-copy normal deltas are negated to match the flipped normals of
                        // those vertices; tangent deltas are copied unchanged.
                        normals[vertex] =
                            ReadVector(target.NormalDeltas, offset) * (vertex < vertexCount ? 1f : -1f);
                    }
                    if (tangents != null)
                    {
                        tangents[vertex] = ReadVector(target.TangentDeltas, offset);
                    }

                    // Morph bounds come only from the front copy, since the back copy repeats the
                    // same position deltas.
                    if (vertex == 0)
                    {
                        prepared.MorphBounds[i] = new Bounds(positions[vertex], Vector3.zero);
                    }
                    else if (vertex < vertexCount)
                    {
                        prepared.MorphBounds[i].Encapsulate(positions[vertex]);
                    }
                }

                // One frame per target at weight 100. The instance multiplies its weights by 100,
                // so a weight of 1 applies this frame fully.
                mesh.AddBlendShapeFrame(target.Name, 100f, positions, normals, tangents);
            }

            return prepared;
        }

        internal static Vector3 ReadVector(float[] values, int offset)
        {
            return new Vector3(values[offset], values[offset + 1], values[offset + 2]);
        }

        /// <summary>
        /// Computes an axis-aligned box around a transformed box. Each half-axis is mapped through
        /// the matrix and the absolute components are summed per axis. Example: a 45° turn about z
        /// maps extents (1,0,0) to about (0.71,0.71,0), giving new extents (0.71,0.71,0).
        /// Translation affects only the center.
        /// </summary>
        internal static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
        {
            var x = matrix.MultiplyVector(new Vector3(bounds.extents.x, 0f, 0f));
            var y = matrix.MultiplyVector(new Vector3(0f, bounds.extents.y, 0f));
            var z = matrix.MultiplyVector(new Vector3(0f, 0f, bounds.extents.z));
            var extents = new Vector3(
                Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x),
                Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y),
                Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)
            );
            return new Bounds(matrix.MultiplyPoint3x4(bounds.center), extents * 2f);
        }
    }

    /// <summary>
    /// Per-object deformation state. Weights is a private copy of the defaults, so instances can be
    /// posed independently. The instance owns the CPU mesh clone, which Dispose destroys.
    /// </summary>
    internal sealed class ImportedDeformationInstance : IDisposable
    {
        internal readonly ImportedDeformationPart Source;
        internal readonly Transform Transform;
        internal readonly float[] Weights;
        /// <summary>
        /// Bounds in the child transform's local space, recomputed on every Update.
        /// </summary>
        internal Bounds LocalBounds;
        private readonly Transform[] _bones;
        /// <summary>
        /// Per-bone skinning matrix that maps rest-pose vertices into the child's local space.
        /// </summary>
        private readonly Matrix4x4[] _matrices;
        private readonly SkinnedMeshRenderer _skin;
        private readonly Mesh _cpuMesh;
        private readonly Vector3[] _positions;
        private readonly Vector3[] _normals;
        private readonly Vector4[] _tangents;
        /// <summary>
        /// Rest tangents of the cloned mesh; their w sign is carried into every rewritten tangent.
        /// </summary>
        private readonly Vector4[] _baseTangents;

        internal ImportedDeformationInstance(
            ImportedDeformationPart source,
            Transform child,
            Transform[] nodes
        )
        {
            Source = source;
            Transform = child;
            Weights = (float[])source.DefaultWeights.Clone();
            if (source.BoneNodes != null)
            {
                // nodes must contain an entry for every index in BoneNodes.
                _bones = source.BoneNodes.Select(index => nodes[index]).ToArray();
                _matrices = new Matrix4x4[_bones.Length];
            }

            _skin = child.GetComponent<SkinnedMeshRenderer>();
            if (_skin != null)
            {
                // A part without a skin binds its single bone to the child itself, matching its
                // identity bind pose.
                _skin.bones = _bones ?? new[] { child };
                _skin.rootBone = child;
                _skin.updateWhenOffscreen = true;
                _skin.forceMatrixRecalculationPerRender = true;
                _skin.skinnedMotionVectors = true;
                _skin.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                _skin.quality = SkinQuality.Bone4;
            }

            if (source.CpuSkin)
            {
                var filter = child.GetComponent<MeshFilter>();
                // The clone keeps per-instance vertex writes away from the shared mesh.
                _cpuMesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                try
                {
                    _cpuMesh.name = filter.sharedMesh.name + " (instance skin)";
                    // Morphs are added into the positions in UpdateCpuMesh, so the clone carries
                    // no blend shapes.
                    _cpuMesh.ClearBlendShapes();
                    _cpuMesh.MarkDynamic();
                    filter.sharedMesh = _cpuMesh;
                    _positions = new Vector3[_cpuMesh.vertexCount];
                    _normals = new Vector3[_positions.Length];
                    _baseTangents = _cpuMesh.tangents;
                    // Tangents are rewritten only when the mesh has one tangent per vertex;
                    // otherwise _tangents stays null and all tangent work is skipped.
                    if (_baseTangents.Length == _positions.Length)
                    {
                        _tangents = new Vector4[_positions.Length];
                    }
                }
                catch
                {
                    // Destroys the clone before rethrowing so a failed constructor leaves no stray
                    // mesh.
                    UnityEngine.Object.Destroy(_cpuMesh);
                    throw;
                }
            }
        }

        internal void ResetWeights()
        {
            // Restores the defaults in place, so any reference to Weights stays valid.
            Array.Copy(Source.DefaultWeights, Weights, Weights.Length);
        }

        /// <summary>
        /// Bone matrices are computed first because both the bounds estimate and the CPU path read
        /// _matrices.
        /// </summary>
        internal void Update()
        {
            if (_bones != null)
            {
                var root = Transform.worldToLocalMatrix;
                for (var i = 0; i < _bones.Length; i++)
                {
                    // The child's world-to-local matrix times the bone's local-to-world matrix
                    // times the bind pose gives the vertex transform in the child's space, the
                    // space used by localBounds and the CPU mesh.
                    _matrices[i] = root * _bones[i].localToWorldMatrix * Source.BindPoses[i];
                }
            }

            if (_skin != null)
            {
                for (var i = 0; i < Weights.Length; i++)
                {
                    _skin.SetBlendShapeWeight(i, Weights[i] * 100f);
                }
            }

            // The CPU path takes exact bounds from the rewritten mesh, so the estimate below is
            // skipped.
            if (_cpuMesh != null)
            {
                UpdateCpuMesh();
                return;
            }

            var deltaMin = Vector3.zero;
            var deltaMax = Vector3.zero;
            Bounds Expanded(Bounds bounds)
            {
                bounds.SetMinMax(bounds.min + deltaMin, bounds.max + deltaMax);
                return bounds;
            }

            // Sums each target's delta box scaled by its weight. Min/Max handles negative weights:
            // a box from (0,-1,0) to (0,2,0) at weight -1 scales to (0,1,0) and (0,-2,0), adding
            // -2 to the y of deltaMin and +1 to the y of deltaMax.
            for (var i = 0; i < Weights.Length; i++)
            {
                var a = Source.MorphBounds[i].min * Weights[i];
                var b = Source.MorphBounds[i].max * Weights[i];
                deltaMin += Vector3.Min(a, b);
                deltaMax += Vector3.Max(a, b);
            }

            if (_bones == null)
            {
                LocalBounds = Expanded(Source.MeshBounds);
            }
            else
            {
                var first = true;
                // Each active bone's rest box, widened by the morph spread, is moved by that
                // bone's current matrix, and the union of these boxes forms the estimate. If no
                // bone is active, LocalBounds keeps its previous value.
                for (var i = 0; i < _bones.Length; i++)
                {
                    if (!Source.ActiveBones[i])
                    {
                        continue;
                    }

                    var transformed = ImportedDeformationPart.TransformBounds(
                        Expanded(Source.BoneBounds[i]),
                        _matrices[i]
                    );
                    if (first)
                    {
                        LocalBounds = transformed;
                        first = false;
                    }
                    else
                    {
                        LocalBounds.Encapsulate(transformed);
                    }
                }
            }

            if (_skin != null)
            {
                _skin.localBounds = LocalBounds;
            }
        }

        /// <summary>
        /// Applies weighted morph deltas to the rest data, then blends across every influence of
        /// each vertex with no four-bone limit. Results are in the child's local space.
        /// </summary>
        private void UpdateCpuMesh()
        {
            var part = Source.CpuSource;
            var skin = part.Skin;
            var vertexCount = part.Vertices.Length / 6;
            var influenceOffset = 0;
            for (var vertex = 0; vertex < vertexCount; vertex++)
            {
                var position = ImportedDeformationPart.ReadVector(part.Vertices, vertex * 6);
                var normal = ImportedDeformationPart.ReadVector(part.Vertices, vertex * 6 + 3);
                var tangent = _tangents == null
                    ? Vector3.zero
                    : (Vector3)_baseTangents[vertex];
                for (var i = 0; i < Weights.Length; i++)
                {
                    var weight = Weights[i];
                    // A zero weight adds nothing, so its target is skipped.
                    if (weight == 0f)
                    {
                        continue;
                    }

                    var target = part.MorphTargets[i];
                    var offset = vertex * 3;
                    position += ImportedDeformationPart.ReadVector(target.PositionDeltas, offset) * weight;
                    if (target.NormalDeltas != null)
                    {
                        normal += ImportedDeformationPart.ReadVector(target.NormalDeltas, offset) * weight;
                    }
                    if (target.TangentDeltas != null)
                    {
                        tangent += ImportedDeformationPart.ReadVector(target.TangentDeltas, offset) * weight;
                    }
                }

                var skinnedPosition = Vector3.zero;
                var skinnedNormal = Vector3.zero;
                var skinnedTangent = Vector3.zero;
                // influenceOffset walks the flattened influence arrays in vertex order, exactly as
                // Prepare does.
                for (var i = 0; i < skin.InfluenceCounts[vertex]; i++)
                {
                    var bone = skin.BoneIndices[influenceOffset];
                    var weight = skin.Weights[influenceOffset];
                    skinnedPosition += _matrices[bone].MultiplyPoint3x4(position) * weight;
                    skinnedNormal += _matrices[bone].MultiplyVector(normal) * weight;
                    if (_tangents != null)
                    {
                        skinnedTangent += _matrices[bone].MultiplyVector(tangent) * weight;
                    }
                    influenceOffset++;
                }

                // Normals and tangents are weighted sums and are written without renormalizing.
                _positions[vertex] = skinnedPosition;
                _normals[vertex] = skinnedNormal;
                if (_tangents != null)
                {
                    _tangents[vertex] = new Vector4(
                        skinnedTangent.x,
                        skinnedTangent.y,
                        skinnedTangent.z,
                        _baseTangents[vertex].w
                    );
                }

                // A longer vertex array means a two-sided mesh. The back copy gets the same
                // position, a negated normal and the same tangent direction with its own w.
                if (_positions.Length > vertexCount)
                {
                    _positions[vertex + vertexCount] = skinnedPosition;
                    _normals[vertex + vertexCount] = -skinnedNormal;
                    if (_tangents != null)
                    {
                        _tangents[vertex + vertexCount] = new Vector4(
                            skinnedTangent.x,
                            skinnedTangent.y,
                            skinnedTangent.z,
                            _baseTangents[vertex + vertexCount].w
                        );
                    }
                }
            }

            _cpuMesh.SetVertices(_positions);
            _cpuMesh.SetNormals(_normals);
            if (_tangents != null)
            {
                _cpuMesh.SetTangents(_tangents);
            }
            // Bounds are recomputed from the written vertices, so LocalBounds matches this frame
            // exactly.
            _cpuMesh.RecalculateBounds();
            LocalBounds = _cpuMesh.bounds;
        }

        public void Dispose()
        {
            if (_cpuMesh != null)
            {
                // Only the mesh clone is destroyed; the components and transforms are left
                // untouched.
                UnityEngine.Object.Destroy(_cpuMesh);
            }
        }
    }

    /// <summary>
    /// Forwards EventSystem pointer and drag callbacks to the assigned delegates for the left
    /// button only. Other buttons are dropped, and unset delegates are skipped.
    /// </summary>
    internal sealed class ImportedClipPointer :
        MonoBehaviour,
        IPointerDownHandler,
        IPointerClickHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler
    {
        internal Action<PointerEventData> Press;
        internal Action<PointerEventData> Click;
        internal Action<PointerEventData> Begin;
        internal Action<PointerEventData> Drag;
        internal Action<PointerEventData> End;

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Press?.Invoke(e);
            }
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Click?.Invoke(e);
            }
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Begin?.Invoke(e);
            }
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Drag?.Invoke(e);
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                End?.Invoke(e);
            }
        }
    }

    /// <summary>
    /// For two specific model ids, moves triangles that match a position test out of a named part
    /// into a new part with a fixed name, so those surfaces can be addressed separately. The test
    /// thresholds are in the model's vertex coordinates.
    /// </summary>
    internal static class ImportedLampSurfaces
    {
        internal const string FerrariHeadlights = "Headlights::clearglass";
        internal const string FerrariRearMarkers = "RearMarkers::redglass";
        internal const string ToyotaRoofLights =
            "RoofLights::Underside_and_chrome";

        /// <summary>
        /// Any other id leaves the model unchanged. Because each Split stops once its target part
        /// exists, repeating Prepare on the same model changes nothing further.
        /// </summary>
        internal static void Prepare(string id, SPTVFXImportedModelData model)
        {
            if (id == "toyota-pickup-1985")
            {
                Split(
                    model,
                    "Extra_A::Underside_and_chrome",
                    ToyotaRoofLights,
                    (_, y, z) => y > 1.77f && z > -0.54f
                );
                return;
            }
            if (id != "ferrari-308-gts-1986")
            {
                return;
            }

            Split(
                model,
                "clearglass",
                FerrariHeadlights,
                (_, y, z) => y > 0.58f && z > 1.70f && z < 1.90f
            );
            Split(
                model,
                "redglass",
                FerrariRearMarkers,
                (x, _, z) => Math.Abs(x) > 0.8f && z > -1.9f
            );
        }

        /// <summary>
        /// A triangle moves to the new part only if all three corners pass the test, so triangles
        /// that cross the boundary stay in the source. The source keeps its index with the
        /// remaining triangles, and the new part is inserted right after it.
        /// </summary>
        private static void Split(
            SPTVFXImportedModelData model,
            string original,
            string name,
            Func<float, float, float, bool> contains
        )
        {
            if (model.Parts.Any(p => p.Name == name))
            {
                return;
            }

            var source = model.Parts.FirstOrDefault(p => p.Name == original);
            if (source == null)
            {
                return;
            }

            var inside = new List<int>();
            var outside = new List<int>();
            for (var i = 0; i < source.Indices.Length; i += 3)
            {
                var all = true;
                for (var corner = 0; corner < 3; corner++)
                {
                    // An index times 6 is the start of that vertex, so the test receives the
                    // position's x, y and z.
                    var v = source.Indices[i + corner] * 6;
                    all &= contains(
                        source.Vertices[v],
                        source.Vertices[v + 1],
                        source.Vertices[v + 2]
                    );
                }

                var target = all ? inside : outside;
                target.Add(source.Indices[i]);
                target.Add(source.Indices[i + 1]);
                target.Add(source.Indices[i + 2]);
            }

            // Nothing changes when all or none of the triangles qualify, so neither part can end
            // up empty.
            if (inside.Count == 0 || outside.Count == 0)
            {
                return;
            }

            var index = model.Parts.IndexOf(source);
            model.Parts[index] = Subset(source, outside, source.Name);
            model.Parts.Insert(index + 1, Subset(source, inside, name));
        }

        /// <summary>
        /// Copies only the vertices the given triangles use and renumbers them in order of first
        /// use. For example, triangle indices [5,9,5] map 5→0 and 9→1, giving indices [0,1,0] and
        /// 12 copied vertex floats.
        /// </summary>
        private static SPTVFXImportedModelData.Part Subset(
            SPTVFXImportedModelData.Part source,
            List<int> triangles,
            string name
        )
        {
            var map = new Dictionary<int, int>();
            var vertices = new List<float>();
            var uvs = new List<float>();
            var indices = new int[triangles.Count];
            for (var i = 0; i < triangles.Count; i++)
            {
                var old = triangles[i];
                if (!map.TryGetValue(old, out var next))
                {
                    next = map.Count;
                    map.Add(old, next);
                    for (var value = 0; value < 6; value++)
                    {
                        vertices.Add(source.Vertices[old * 6 + value]);
                    }
                    if (source.UVs != null)
                    {
                        uvs.Add(source.UVs[old * 2]);
                        uvs.Add(source.UVs[old * 2 + 1]);
                    }
                }
                indices[i] = next;
            }

            // The Color and Emission arrays are cloned, while textures and scalar material
            // settings are shared with the source.
            return new SPTVFXImportedModelData.Part
            {
                Name = name,
                Color = (float[])source.Color.Clone(),
                Metallic = source.Metallic,
                Smoothness = source.Smoothness,
                Vertices = vertices.ToArray(),
                Indices = indices,
                UVs = source.UVs == null ? null : uvs.ToArray(),
                AlbedoTexture = source.AlbedoTexture,
                NormalTexture = source.NormalTexture,
                EmissionTexture = source.EmissionTexture,
                MetallicGlossTexture = source.MetallicGlossTexture,
                Emission = source.Emission == null
                    ? null
                    : (float[])source.Emission.Clone(),
                SurfaceFlags = source.SurfaceFlags,
                AlphaCutoff = source.AlphaCutoff,
                NormalScale = source.NormalScale
            };
        }
    }
}
