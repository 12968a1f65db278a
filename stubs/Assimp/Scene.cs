// Stands in for AssimpNet's scene classes (Scene, Node, Mesh, Bone, Animation, EmbeddedTexture, ...):
// plain managed copies of libassimp's aiScene structures, filled by AssimpContext.ImportFile and
// written back to native memory by AssimpContext.ExportFile. Vectors, quaternions and matrices are
// System.Numerics types; matrices keep assimp's a1..d4 order in M11..M44 (not transposed).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Numerics;

namespace Assimp
{
    [Flags]
    public enum PrimitiveType { Point = 0x1, Line = 0x2, Triangle = 0x4, Polygon = 0x8 }

    /// <summary>Managed only: libassimp 5.2's C key structs carry no interpolation, so imported keys are Linear.</summary>
    public enum AnimationInterpolation { Step, Linear, SphericalLinear, CubicSpline }

    public sealed class Scene
    {
        /// <summary>
        /// Only counts are kept here. AssimpNet's Scene also holds Cameras and Lights lists, but
        /// this stub has no camera or light objects, so HasCameras and HasLights read these
        /// internal counts alone.
        /// </summary>
        internal int CameraCount, LightCount;
        public Node RootNode { get; set; }
        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Material> Materials { get; } = new List<Material>();
        public List<Animation> Animations { get; } = new List<Animation>();
        public List<EmbeddedTexture> Textures { get; } = new List<EmbeddedTexture>();
        public int MeshCount => Meshes.Count;
        public int MaterialCount => Materials.Count;
        public int AnimationCount => Animations.Count;
        public int TextureCount => Textures.Count;
        public bool HasMeshes => Meshes.Count > 0;
        public bool HasAnimations => Animations.Count > 0;
        public bool HasCameras => CameraCount > 0;
        public bool HasLights => LightCount > 0;

        /// <summary>
        /// Finds an embedded texture by a material's texture path: "*N" is the N-th embedded
        /// texture; any other path matches a texture whose file name is the same (case-insensitive).
        /// </summary>
        public EmbeddedTexture GetEmbeddedTexture(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;
            if (filePath[0] == '*')
                return int.TryParse(filePath.Substring(1), out int index) && index >= 0 && index < Textures.Count ? Textures[index] : null;
            string name = FileName(filePath);
            foreach (EmbeddedTexture texture in Textures)
                if (!string.IsNullOrEmpty(texture.Filename) && (texture.Filename == filePath || string.Equals(FileName(texture.Filename), name, StringComparison.OrdinalIgnoreCase)))
                    return texture;
            return null;
        }

        // Paths in models may use either separator whatever the host system is.
        private static string FileName(string path) => path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
    }

    public sealed class Node
    {
        public Node() { Children = new NodeCollection(this); }
        public Node(string name) : this() { Name = name; }
        public string Name { get; set; }
        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;
        public Node Parent { get; internal set; }
        public NodeCollection Children { get; }
        public List<int> MeshIndices { get; } = new List<int>();
        public int ChildCount => Children.Count;
        public int MeshCount => MeshIndices.Count;
        public bool HasChildren => Children.Count > 0;
        public bool HasMeshes => MeshIndices.Count > 0;
    }

    /// <summary>Child list that keeps each child's Parent in step with where it is added.</summary>
    public sealed class NodeCollection : Collection<Node>
    {
        private readonly Node owner;
        internal NodeCollection(Node owner) { this.owner = owner; }
        protected override void InsertItem(int index, Node item) { base.InsertItem(index, item); item.Parent = owner; }
        protected override void SetItem(int index, Node item) { this[index].Parent = null; base.SetItem(index, item); item.Parent = owner; }
        protected override void RemoveItem(int index) { this[index].Parent = null; base.RemoveItem(index); }
        protected override void ClearItems() { foreach (Node child in this) child.Parent = null; base.ClearItems(); }
    }

    public sealed class Face
    {
        public Face() { }
        public Face(int[] indices) { Indices.AddRange(indices); }
        public List<int> Indices { get; } = new List<int>();
        public int IndexCount => Indices.Count;
        public bool HasIndices => Indices.Count > 0;
    }

    public struct VertexWeight
    {
        public int VertexID;
        public float Weight;
        public VertexWeight(int vertexID, float weight) { VertexID = vertexID; Weight = weight; }
    }

    public sealed class Bone
    {
        public string Name { get; set; }
        public Matrix4x4 OffsetMatrix { get; set; } = Matrix4x4.Identity;
        public List<VertexWeight> VertexWeights { get; } = new List<VertexWeight>();
        public int VertexWeightCount => VertexWeights.Count;
        public bool HasVertexWeights => VertexWeights.Count > 0;
    }

    public sealed class Mesh
    {
        /// <summary>AI_MAX_NUMBER_OF_COLOR_SETS and AI_MAX_NUMBER_OF_TEXTURECOORDS.</summary>
        internal const int Channels = 8;
        public Mesh() { for (int i = 0; i < Channels; i++) { VertexColorChannels[i] = new List<Vector4>(); TextureCoordinateChannels[i] = new List<Vector3>(); } }
        public Mesh(string name, PrimitiveType primitiveType) : this() { Name = name; PrimitiveType = primitiveType; }
        public string Name { get; set; }
        public PrimitiveType PrimitiveType { get; set; }
        public int MaterialIndex { get; set; }
        public List<Vector3> Vertices { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector3> Tangents { get; } = new List<Vector3>();
        public List<Vector3> BiTangents { get; } = new List<Vector3>();
        public List<Vector4>[] VertexColorChannels { get; } = new List<Vector4>[Channels];
        public List<Vector3>[] TextureCoordinateChannels { get; } = new List<Vector3>[Channels];
        public int[] UVComponentCount { get; } = new int[Channels];
        public List<Face> Faces { get; } = new List<Face>();
        public List<Bone> Bones { get; } = new List<Bone>();
        public List<MeshAnimationAttachment> MeshAnimationAttachments { get; } = new List<MeshAnimationAttachment>();
        public int VertexCount => Vertices.Count;
        public int FaceCount => Faces.Count;
        public int BoneCount => Bones.Count;
        public int MeshAnimationAttachmentCount => MeshAnimationAttachments.Count;
        public bool HasVertices => Vertices.Count > 0;
        public bool HasNormals => Normals.Count > 0;
        public bool HasBones => Bones.Count > 0;
        public bool HasTangentBasis => Tangents.Count > 0 && BiTangents.Count > 0;
        public bool HasTextureCoords(int channel) => channel >= 0 && channel < Channels && TextureCoordinateChannels[channel].Count > 0;
    }

    /// <summary>A morph target (aiAnimMesh): replacement vertex streams of its mesh.</summary>
    public sealed class MeshAnimationAttachment
    {
        public MeshAnimationAttachment() { for (int i = 0; i < Mesh.Channels; i++) { VertexColorChannels[i] = new List<Vector4>(); TextureCoordinateChannels[i] = new List<Vector3>(); } }
        public string Name { get; set; }
        public float Weight { get; set; }
        public List<Vector3> Vertices { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector3> Tangents { get; } = new List<Vector3>();
        public List<Vector3> BiTangents { get; } = new List<Vector3>();
        public List<Vector4>[] VertexColorChannels { get; } = new List<Vector4>[Mesh.Channels];
        public List<Vector3>[] TextureCoordinateChannels { get; } = new List<Vector3>[Mesh.Channels];
        public int VertexCount => Vertices.Count;
        public bool HasVertices => Vertices.Count > 0;
        public bool HasNormals => Normals.Count > 0;
        public bool HasTangentBasis => Tangents.Count > 0 && BiTangents.Count > 0;
    }

    public struct Texel
    {
        public byte B, G, R, A;
    }

    /// <summary>aiTexture: Height 0 means compressed file bytes (Width of them), else Width×Height texels.</summary>
    public sealed class EmbeddedTexture
    {
        public string Filename { get; set; }
        public string CompressedFormatHint { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] CompressedData { get; set; }
        public Texel[] NonCompressedData { get; set; }
        public bool IsCompressed => Height == 0;
        public int CompressedDataSize => CompressedData?.Length ?? 0;
    }

    public sealed class Animation
    {
        internal int meshChannels;
        public string Name { get; set; }
        public double DurationInTicks { get; set; }
        public double TicksPerSecond { get; set; }
        public List<NodeAnimationChannel> NodeAnimationChannels { get; } = new List<NodeAnimationChannel>();
        public List<MeshMorphAnimationChannel> MeshMorphAnimationChannels { get; } = new List<MeshMorphAnimationChannel>();
        public int NodeAnimationChannelCount => NodeAnimationChannels.Count;
        public int MeshMorphAnimationChannelCount => MeshMorphAnimationChannels.Count;
        /// <summary>Vertex-cache (aiMeshAnim) channels are only counted; they are not kept or exported.</summary>
        public int MeshAnimationChannelCount => meshChannels;
    }

    public sealed class NodeAnimationChannel
    {
        public string NodeName { get; set; }
        public List<VectorKey> PositionKeys { get; } = new List<VectorKey>();
        public List<QuaternionKey> RotationKeys { get; } = new List<QuaternionKey>();
        public List<VectorKey> ScalingKeys { get; } = new List<VectorKey>();
    }

    public struct VectorKey
    {
        public double Time;
        public Vector3 Value;
        public AnimationInterpolation Interpolation;
        public VectorKey(double time, Vector3 value, AnimationInterpolation interpolation) { Time = time; Value = value; Interpolation = interpolation; }
    }

    public struct QuaternionKey
    {
        public double Time;
        public Quaternion Value;
        public AnimationInterpolation Interpolation;
        public QuaternionKey(double time, Quaternion value, AnimationInterpolation interpolation) { Time = time; Value = value; Interpolation = interpolation; }
    }

    public sealed class MeshMorphAnimationChannel
    {
        public string Name { get; set; }
        public List<MeshMorphKey> MeshMorphKeys { get; } = new List<MeshMorphKey>();
        public int MeshMorphKeyCount => MeshMorphKeys.Count;
    }

    /// <summary>One morph key: the attachment indices it sets (Values) and their weights.</summary>
    public sealed class MeshMorphKey
    {
        public double Time { get; set; }
        public List<int> Values { get; } = new List<int>();
        public List<double> Weights { get; } = new List<double>();
    }
}
