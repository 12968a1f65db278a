// Stands in for the Unity engine's UnityEngine.Rendering namespace (CommandBuffer, CameraEvent, GraphicsBuffer, mesh layout
// enums, AsyncGPUReadback, SphericalHarmonicsL2 and render state enums) and UnityEngine.MeshTopology and ComputeBuffer.
// Command buffers record nothing that is drawn; mesh buffers hold the mesh's real data.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        /// <summary>
        /// Release and Dispose do nothing in this stub, unlike Unity, where releasing the buffer
        /// frees its GPU memory.
        /// </summary>
        public void Release() { }
        public void Dispose() { }
    }

    public sealed partial class Mesh
    {
        // The vertex layout of stream 0: position, then normal, tangent and uv0 when present, all 32-bit floats.
        private IEnumerable<(Rendering.VertexAttribute attr, int dims)> Layout()
        {
            yield return (Rendering.VertexAttribute.Position, 3);
            if (normals.Length == vertexCount && vertexCount > 0) yield return (Rendering.VertexAttribute.Normal, 3);
            if (tangents.Length == vertexCount && vertexCount > 0) yield return (Rendering.VertexAttribute.Tangent, 4);
            if (uv.Length == vertexCount && vertexCount > 0) yield return (Rendering.VertexAttribute.TexCoord0, 2);
        }

        public bool HasVertexAttribute(Rendering.VertexAttribute attr) => Layout().Any(l => l.attr == attr);
        public int GetVertexAttributeStream(Rendering.VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;
        /// <summary>
        /// Gives Float32 for every attribute, unlike Unity, which reports each attribute's stored
        /// format.
        /// </summary>
        public Rendering.VertexAttributeFormat GetVertexAttributeFormat(Rendering.VertexAttribute attr) => Rendering.VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(Rendering.VertexAttribute attr)
        {
            int offset = 0;
            foreach (var (a, dims) in Layout())
            {
                if (a == attr) return offset;
                offset += dims * 4;
            }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => stream == 0 ? Layout().Sum(l => l.dims) * 4 : 0;

        public Rendering.GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = GetVertexBufferStride(index);
            var bytes = new byte[vertexCount * stride];
            Vector3[] v = vertices, n = normals;
            Vector4[] t = tangents;
            Vector2[] u = uv;
            for (int i = 0; i < vertexCount; i++)
            {
                int at = i * stride;
                foreach (var (a, dims) in Layout())
                {
                    for (int d = 0; d < dims; d++)
                    {
                        float value = a == Rendering.VertexAttribute.Position ? v[i][d]
                            : a == Rendering.VertexAttribute.Normal ? n[i][d]
                            : a == Rendering.VertexAttribute.Tangent ? t[i][d] : u[i][d];
                        BitConverter.TryWriteBytes(new Span<byte>(bytes, at + d * 4, 4), value);
                    }
                    at += dims * 4;
                }
            }
            return new Rendering.GraphicsBuffer(bytes, vertexCount, stride);
        }

        public Rendering.GraphicsBuffer GetIndexBuffer()
        {
            int[] all = triangles;
            bool wide = indexFormat == Rendering.IndexFormat.UInt32;
            int stride = wide ? 4 : 2;
            var bytes = new byte[all.Length * stride];
            for (int i = 0; i < all.Length; i++)
            {
                if (wide) BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 4, 4), all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 2, 2), (ushort)all[i]);
            }
            return new Rendering.GraphicsBuffer(bytes, all.Length, stride);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2, CurrentActive = 1 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares,
        AfterHaloAndLensFlares,
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }

    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType m_Type;
        private readonly Texture m_Texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_Texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_Type = BuiltinRenderTextureType.None; m_Texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    // A command buffer keeps its name and the number of commands recorded; the stand-in executes none of them.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = string.Empty;
        public int sizeInBytes { get; private set; }

        /// <summary>
        /// Each recorded command adds a fixed 16 bytes, unlike Unity, whose sizeInBytes reflects
        /// the size of the recorded command data.
        /// </summary>
        private void Record() => sizeInBytes += 16;

        public void Clear() => sizeInBytes = 0;
        public void Release() => Clear();
        public void Dispose() => Release();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Record();
        public void SetRenderTarget(RenderTargetIdentifier rt) => Record();
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Record();
        public void SetViewport(Rect pixelRect) => Record();
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Record();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Record();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Record();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Record();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Record();
        public void DrawRenderer(Renderer renderer, Material material) => Record();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => Record();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Record();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Record();
    }

    // A buffer read back from a mesh: its bytes, element count and stride.
    public sealed class GraphicsBuffer : IDisposable
    {
        private readonly byte[] m_Data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_Data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data)
        {
            if (data is byte[] bytes) Buffer.BlockCopy(m_Data, 0, bytes, 0, Math.Min(bytes.Length, m_Data.Length));
            else Buffer.BlockCopy(m_Data, 0, data, 0, Math.Min(Buffer.ByteLength(data), m_Data.Length));
        }

        /// <summary>
        /// Does nothing here, unlike Unity, where Release frees the GPU buffer.
        /// </summary>
        public void Release() { }
        public void Dispose() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly Color32[] m_Pixels;
        /// <summary>
        /// done is true as soon as the request is built, unlike Unity, where a request stays not
        /// done until the readback finishes.
        /// </summary>
        internal AsyncGPUReadbackRequest(Color32[] pixels, bool error) { m_Pixels = pixels; hasError = error; done = true; }
        public bool hasError { get; }
        public bool done { get; }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            // Unity can read the data back as any struct type by reinterpreting the bytes, but
            // this stub accepts only Color32 and throws for any other type.
            if (typeof(T) != typeof(Color32)) throw new ArgumentException("The stand-in reads back Color32 pixels only.");
            return new NativeArray<T>((T[])(object)m_Pixels, Allocator.Temp);
        }
    }

    // Reads a texture back at the next frame, as the engine does a few frames later.
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// mipIndex and dstFormat are ignored here, unlike Unity, which reads the given mip level
        /// and converts it to the given format.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            Color32[] pixels = ReadPixels(src);
            var request = new AsyncGPUReadbackRequest(pixels, pixels == null);
            StandIn.Engine.AtNextFrame(() => callback?.Invoke(request));
            return new AsyncGPUReadbackRequest(pixels, pixels == null);
        }

        private static Color32[] ReadPixels(Texture src)
        {
            if (src is Texture2D t2) return t2.GetPixels32();
            // A render texture reads back as its pixel at (0, 0) repeated over its whole size,
            // unlike Unity, which reads every pixel.
            if (src is RenderTexture rt) return Enumerable.Repeat((Color32)rt.PixelAt(0, 0), rt.width * rt.height).ToArray();
            return null;
        }
    }

    // Ambient lighting as second-order spherical harmonics: 3 colour channels x 9 coefficients.
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private float[] m_Coefficients;

        private float[] Coefficients => m_Coefficients ?? (m_Coefficients = new float[27]);

        public float this[int rgb, int coefficient]
        {
            get => Coefficients[rgb * 9 + coefficient];
            set
            {
                m_Coefficients = (float[])Coefficients.Clone();
                m_Coefficients[rgb * 9 + coefficient] = value;
            }
        }

        public void Clear() => m_Coefficients = new float[27];

        public void AddAmbientLight(Color color)
        {
            float[] c = (float[])Coefficients.Clone();
            c[0] += color.r; c[9] += color.g; c[18] += color.b;
            m_Coefficients = c;
        }

        public bool Equals(SphericalHarmonicsL2 other) => Coefficients.SequenceEqual(other.Coefficients);
        public override bool Equals(object other) => other is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() => Coefficients.Aggregate(17, (h, f) => h * 31 + f.GetHashCode());
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }
}
