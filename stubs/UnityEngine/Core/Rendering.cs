// Stands in for the Unity engine's rendering types (Shader, Material, MaterialPropertyBlock, Texture, Texture2D, RenderTexture,
// Cubemap, Sprite, Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, Light, RenderSettings,
// QualitySettings, SystemInfo, Graphics, GL): they keep the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps rendering state in plain collections. Shader numbers property ids 1, 2, 3… in the
    /// order they are first asked for, and keeps globals and keywords in static tables. Material
    /// and MaterialPropertyBlock store values by those ids in a PropertyStore, which a material
    /// copies in CopyPropertiesFromMaterial. Texture2D and Cubemap keep their pixels in Color
    /// arrays that reads and writes use directly. RenderTexture holds only a clear colour, and
    /// GetTemporary reuses pooled textures that match in size, depth and format. Sprite keeps the
    /// values passed to Create.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        private Shader(string name) { this.name = name; }

        // Any shader name is known; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Found.TryGetValue(name, out Shader shader) || !shader) s_Found[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        internal static string IdToName(int id) => s_Ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();

        public bool isSupported => true;
        /// <summary>
        /// Every shader here gives a fixed 2000, while Unity reports the queue set in the shader's
        /// tags. A Material with no queue of its own reads this value.
        /// </summary>
        public int renderQueue => 2000;

        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals[nameID] = value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(PropertyToID(name), out object v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static Vector4 GetGlobalVector(string name) => s_Globals.TryGetValue(PropertyToID(name), out object v) && v is Vector4 f ? f : Vector4.zero;
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;
        public static Texture GetGlobalTexture(string name) => s_Globals.TryGetValue(PropertyToID(name), out object v) ? v as Texture : null;
        public static Texture GetGlobalTexture(int nameID) => s_Globals.TryGetValue(nameID, out object v) ? v as Texture : null;

        private static readonly HashSet<string> s_Keywords = new HashSet<string>();
        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_Keywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_Keywords.Contains(keyword);
    }

    // The property store shared by Material and MaterialPropertyBlock: values by property id.
    [Serializable]
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal PropertyStore Copy()
        {
            var copy = new PropertyStore();
            foreach (var pair in m_Values) copy.m_Values[pair.Key] = pair.Value;
            return copy;
        }

        internal void Set(int id, object value) => m_Values[id] = value;
        internal T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        internal bool Has(int id) => m_Values.ContainsKey(id);
    }

    public class Material : Object
    {
        internal PropertyStore m_Properties = new PropertyStore();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private Shader m_Shader;
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue < 0 && m_Shader != null ? m_Shader.renderQueue : m_RenderQueue; set => m_RenderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                foreach (string k in value ?? Array.Empty<string>()) m_Keywords.Add(k);
            }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        // Every shader of the stand-in has the usual properties and any property set on the material.
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get<object>(nameID, null) is int i ? i : m_Properties.Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get<object>(nameID, null) is Vector4 v ? (Color)v : m_Properties.Get(nameID, Color.white);
        public void SetVector(string name, Vector4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.Get<object>(nameID, null) is Color c ? (Vector4)c : m_Properties.Get(nameID, Vector4.zero);
        public void SetMatrix(string name, Matrix4x4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID, null);
        public void SetTextureOffset(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST_Offset"), value);
        public Vector2 GetTextureOffset(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST_Offset"), Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST_Scale"), value);
        public Vector2 GetTextureScale(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST_Scale"), Vector2.one);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;
        /// <summary>
        /// Does nothing and gives true, while Unity activates the given pass for immediate drawing.
        /// </summary>
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Properties = mat.m_Properties.Copy();
            m_Keywords.Clear();
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = mat.m_RenderQueue;
        }

    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_Properties = new PropertyStore();

        public bool isEmpty => m_Properties.m_Values.Count == 0;
        public void Clear() => m_Properties.m_Values.Clear();
        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public float GetFloat(string name) => m_Properties.Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public Color GetColor(string name) => m_Properties.Get(Shader.PropertyToID(name), Color.clear);
        public void SetVector(string name, Vector4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public Vector4 GetVector(string name) => m_Properties.Get(Shader.PropertyToID(name), Vector4.zero);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public Texture GetTexture(string name) => m_Properties.Get<Texture>(Shader.PropertyToID(name), null);
        public void SetMatrix(string name, Matrix4x4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;

        public static ulong totalTextureMemory => (ulong)s_Live.OfType<Texture>().Sum(t => (long)t.width * t.height * 4);
        public static ulong currentTextureMemory => totalTextureMemory;
        public static ulong desiredTextureMemory => totalTextureMemory;
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private readonly TextureFormat m_Format;
        private readonly bool m_MipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            m_MipChain = mipChain;
            Resize(width, height);
        }

        public TextureFormat format => m_Format;
        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int count = 1, size = Math.Max(width, height);
                while (size > 1) { size >>= 1; count++; }
                return count;
            }
        }

        private static Texture2D s_White, s_Black;
        public static Texture2D blackTexture => s_Black ? s_Black : (s_Black = Filled(Color.black, "UnityBlack"));

        private static Texture2D Filled(Color c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        public bool Resize(int width, int height)
        {
            base.width = Math.Max(0, width);
            base.height = Math.Max(0, height);
            m_Pixels = new Color[base.width * base.height];
            return true;
        }

        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0) return Color.clear;
            x = Wrap(x, width, wrapModeU);
            y = Wrap(y, height, wrapModeV);
            return m_Pixels[y * width + x];
        }

        private static int Wrap(int v, int size, TextureWrapMode mode)
            => mode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Mathf.Clamp(v, 0, size - 1);

        public Color GetPixelBilinear(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            m_Pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// The Apply overloads do nothing here, while Unity uploads pixel changes to the GPU.
        /// GetPixel and the other reads use the pixel array at once, so changes show without Apply,
        /// and makeNoLongerReadable leaves the texture readable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Reads from the active RenderTexture (which holds what was drawn into it: nothing, so its clear colour) or the screen.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        /// <summary>
        /// With no active render texture every pixel read is black, while Unity copies from the
        /// screen. Pixels that would land outside this texture are dropped by SetPixel.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt != null ? rt.PixelAt((int)source.x + i, (int)source.y + j) : Color.black);
        }

        internal byte[] RawRgba()
        {
            var bytes = new byte[m_Pixels.Length * 4];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                Color32 c = m_Pixels[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return bytes;
        }

        internal void SetRawRgba(int w, int h, byte[] rgba)
        {
            Resize(w, h);
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
        }

        /// <summary>
        /// Data shorter than width × height × 4 bytes is silently ignored, while Unity throws.
        /// Longer data is read as four RGBA bytes per pixel whatever the texture's format, so for a
        /// 4×4 texture only the first 64 bytes count.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length >= m_Pixels.Length * 4) SetRawRgba(width, height, data);
        }
    }

    public sealed class Cubemap : Texture
    {
        private readonly Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = width;
            height = width;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face) => Array.Copy(colors, m_Faces[(int)face], Math.Min(colors.Length, m_Faces[(int)face].Length));
        public Color[] GetPixels(CubemapFace face) => (Color[])m_Faces[(int)face].Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8,
        DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17,
        RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28,
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private bool m_Created;
        internal Color m_Clear = Color.clear;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// This is fixed at true, and the constructors drop their readWrite argument, while in
        /// Unity this follows the read/write setting.
        /// </summary>
        public bool sRGB => true;
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        public bool Create() => m_Created = true;
        public void Release() => m_Created = false;
        public bool IsCreated() => m_Created;

        // Nothing is drawn: a render texture holds the colour it was last cleared to.
        internal Color PixelAt(int x, int y) => m_Clear;

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = s_Pool.FirstOrDefault(r => r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
            if (rt != null) s_Pool.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// A released texture stays in the pool for good and is matched again on size, depth and
        /// format only, while Unity also destroys temporaries left unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !s_Pool.Contains(temp)) s_Pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// The bounds are centred on the origin whatever the pivot, unlike Unity, which offsets
        /// sprite bounds from the pivot. The size is the rect in pixels over pixelsPerUnit, so a
        /// 200×100 rect at 100 gives 2×1×0.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name,
            };
        }
    }

    public enum SpriteMeshType { FullRect, Tight }
}
