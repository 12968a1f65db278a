// Stands in for the Unity engine's Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, BoneWeight and
// GameObject.CreatePrimitive: meshes hold their data, renderers their materials and settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private readonly List<(string name, float weight, Vector3[] deltas)> m_BlendShapes = new List<(string, float, Vector3[])>();
        private bool m_Readable = true;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }

        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                // Unlike Unity, which rejects triangles that point past vertexCount, this stub
                // stores any indices. A bad index only shows up later, as an
                // IndexOutOfRangeException in RecalculateNormals.
                m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // Here a submesh index at or past subMeshCount grows the list with empty sub-meshes;
            // for example, submesh 3 on a one-submesh mesh gives four. Unity instead reports an
            // error and sets nothing.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        /// <summary>
        /// This value is fixed: the stub stores no topology, so every index, valid or not, reports
        /// Triangles. Unity returns the sub-mesh's own topology and rejects a bad index.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = m_SubMeshes.Take(index).Sum(s => s.Length);
            return new SubMeshDescriptor(start, m_SubMeshes[index].Length) { topology = MeshTopology.Triangles };
        }
        public void SetBoneWeights(BoneWeight[] weights) => boneWeights = weights;

        // Per-vertex influence counts and the influences, in vertex order; the first four of each vertex make its BoneWeight.
        public void SetBoneWeights(Unity.Collections.NativeArray<byte> bonesPerVertex, Unity.Collections.NativeArray<BoneWeight1> weights)
        {
            var result = new BoneWeight[bonesPerVertex.Length];
            int at = 0;
            for (int v = 0; v < bonesPerVertex.Length; v++)
            {
                int n = bonesPerVertex[v];
                var w = new BoneWeight();
                for (int i = 0; i < n; i++)
                {
                    BoneWeight1 bw = weights[at + i];
                    switch (i)
                    {
                        case 0: w.boneIndex0 = bw.boneIndex; w.weight0 = bw.weight; break;
                        case 1: w.boneIndex1 = bw.boneIndex; w.weight1 = bw.weight; break;
                        case 2: w.boneIndex2 = bw.boneIndex; w.weight2 = bw.weight; break;
                        case 3: w.boneIndex3 = bw.boneIndex; w.weight3 = bw.weight; break;
                    }
                }
                result[v] = w;
                at += n;
            }
            boneWeights = result;
        }

        public int blendShapeCount => m_BlendShapes.Count;
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
            => m_BlendShapes.Add((shapeName, frameWeight, (Vector3[])deltaVertices?.Clone()));
        public void ClearBlendShapes() => m_BlendShapes.Clear();

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Uv = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_BoneWeights = Array.Empty<BoneWeight>();
            m_BlendShapes.Clear();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            m_Normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateTangents()
        {
            // Tangents along the surface, perpendicular to the normal (enough for a mesh nothing draws).
            if (m_Normals.Length != m_Vertices.Length) RecalculateNormals();
            // Unity derives tangents from the UVs; these ignore uv, and w is always 1.
            m_Tangents = m_Normals.Select(n =>
            {
                Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                return new Vector4(t.x, t.y, t.z, 1f);
            }).ToArray();
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes and the arrays stay readable here. Unity frees the CPU copy,
            // so reading vertices or triangles afterwards gives an error and no data.
            if (markNoLongerReadable) m_Readable = false;
        }

        // Meshes of GameObject.CreatePrimitive, with the engine's sizes: unit cube, sphere of diameter 1, 10 x 10 plane, 1 x 1 quad.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Plane:
                    mesh.vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) };
                    mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                    break;
                case PrimitiveType.Quad:
                    mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                    mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                    break;
                default:
                {
                    // Box corners scaled to the primitive's extents (sphere 0.5, capsule and cylinder 0.5 x 1 x 0.5).
                    Vector3 e = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.5f, 1f, 0.5f);
                    var v = new List<Vector3>();
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    mesh.vertices = v.ToArray();
                    mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                    break;
                }
            }
            // These UVs are all zero and the shapes are coarse: Unity's cube has 24 vertices and
            // its plane 121, both with mapped UVs, where these have 8 and 4.
            mesh.uv = new Vector2[mesh.vertexCount];
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Owned;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; m_Owned = false; }
        }

        // The first read gives the filter its own copy, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Owned)
                {
                    // Unity names the copy after the source with " Instance" appended; this stub
                    // leaves whatever name Instantiate gives.
                    m_Mesh = Instantiate(m_Mesh);
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private bool m_OwnMaterials;
        private MaterialPropertyBlock m_Block;
        private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// In Unity this tells whether any camera sees the renderer; here it is only enabled and
        /// active in the hierarchy.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public bool forceRenderingOff { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;
        public bool isPartOfStaticBatch => false;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
                m_OwnMaterials = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
                m_OwnMaterials = false;
            }
        }

        // Reading material(s) gives the renderer its own copies, as the engine does.
        public Material material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (!m_OwnMaterials)
                {
                    m_Materials = m_Materials.Select(m => m != null ? Instantiate(m) : null).ToArray();
                    foreach (Material m in m_Materials) if (m != null) m.name = m.name.Replace("(Clone)", " (Instance)");
                    m_OwnMaterials = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_Block = null;
                return;
            }
            m_Block = new MaterialPropertyBlock { m_Properties = properties.m_Properties.Copy() };
        }
        /// <summary>
        /// The index is ignored, so one block serves every material, while Unity keeps a block per
        /// material index. Setting index 1 here also replaces what GetPropertyBlock returns for
        /// index 0.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_Properties = m_Block != null ? m_Block.m_Properties.Copy() : new PropertyStore();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        // World bounds: the local bounds' corners carried through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public virtual Bounds localBounds
        {
            get => new Bounds(Vector3.zero, Vector3.zero);
            set { }
        }
    }

    public class MeshRenderer : Renderer
    {
        // Static batching (which merges meshes and moves the sub-mesh start) does not happen in the stand-in.
        public int subMeshStartIndex => 0;

        public override Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? m_LocalBounds;
        private readonly Dictionary<int, float> m_BlendShapeWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }
        public SkinQuality quality { get; set; }

        public override Bounds localBounds
        {
            get => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            set => m_LocalBounds = value;
        }

        public float GetBlendShapeWeight(int index) => m_BlendShapeWeights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_BlendShapeWeights[index] = value;

        // Bakes the mesh as it stands: the stand-in does not deform, so the baked mesh is the shared mesh's data.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions)
        {
            // In Unity, positionCount must be set first and only that many positions are copied;
            // this stub instead resizes to the array's length.
            positionCount = positions.Length;
            Array.Copy(positions, m_Positions, positions.Length);
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        public override Bounds localBounds
        {
            get
            {
                if (m_Positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3[] local = useWorldSpace ? m_Positions.Select(p => transform.InverseTransformPoint(p)).ToArray() : m_Positions;
                var b = new Bounds(local[0], Vector3.zero);
                foreach (Vector3 p in local) b.Encapsulate(p);
                return b;
            }
        }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}
