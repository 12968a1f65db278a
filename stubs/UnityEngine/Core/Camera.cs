// Stands in for the Unity engine's Camera, Light, RenderSettings, QualitySettings, SystemInfo, Graphics and GL: cameras compute
// their projection and screen conversions for real and run their per-camera callbacks each frame; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Cameras register while enabled, and RenderAll renders each active one in depth order. Render
    /// sets Camera.current and runs the pre-cull and pre-render messages and callbacks. It then
    /// passes a temporary render texture holding the clear colour through each script's
    /// OnRenderImage, and finally runs the post-render ones. Screen, viewport and world conversions
    /// go through worldToCameraMatrix and projectionMatrix, which is built from the field of view
    /// or orthographic size unless set. Render textures carry only a clear colour, which Blit and
    /// GL.Clear copy.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private static readonly List<Camera> s_Cameras = new List<Camera>();
        private Matrix4x4? m_Projection;
        private float? m_Aspect;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool usePhysicalProperties { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public Matrix4x4 nonJitteredProjectionMatrix { get; set; }

        internal override void OnEnabled()
        {
            if (!s_Cameras.Contains(this)) s_Cameras.Add(this);
        }

        internal override void OnDisabled() => s_Cameras.Remove(this);

        public static Camera main => s_Cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current { get; private set; }
        public static Camera[] allCameras => s_Cameras.Where(c => c && c.isActiveAndEnabled).ToArray();

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        public void ResetProjectionMatrix() => m_Projection = null;
        public void ResetAspect() => m_Aspect = null;

        // View space looks down -Z, as the engine's (OpenGL) convention.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        // A viewport point at a distance z in front of the camera, in world space.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inverse = projectionMatrix.inverse;
            var ndc = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, 1f, 1f);
            Vector4 far = inverse * ndc;
            var dir = new Vector3(far.x / far.w, far.y / far.w, far.z / far.w);
            Vector3 view = orthographic
                ? new Vector3(dir.x, dir.y, -position.z)
                : dir * (position.z / -dir.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            // A perspective ray starts at the camera's position here, whereas Unity starts it on
            // the near plane.
            return new Ray(orthographic ? near : transform.position, far - near);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>
        /// Buffers are only stored; Render never executes them, unlike Unity, which runs them at
        /// their camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_Buffers.TryGetValue(evt, out List<CommandBuffer> list)) m_Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.Remove(buffer);
        }

        // Renders the camera: its callbacks and the messages of its scripts run; nothing is drawn.
        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                CallScripts("OnPreCull");
                onPreCull?.Invoke(this);
                CallScripts("OnPreRender");
                onPreRender?.Invoke(this);
                RenderTexture source = RenderTexture.GetTemporary(Math.Max(1, pixelWidth), Math.Max(1, pixelHeight), 24);
                source.m_Clear = clearFlags == CameraClearFlags.SolidColor ? backgroundColor : Color.clear;
                foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                    if (mb.isActiveAndEnabled) mb.CallMessage("OnRenderImage", source, targetTexture);
                RenderTexture.ReleaseTemporary(source);
                CallScripts("OnPostRender");
                onPostRender?.Invoke(this);
            }
            finally
            {
                current = previous;
            }
        }

        private void CallScripts(string message)
        {
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) mb.CallMessage(message, null);
        }

        // Each frame the engine renders every enabled camera, by depth.
        internal static void RenderAll()
        {
            foreach (Camera cam in allCameras.OrderBy(c => c.depth)) cam.Render();
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int shadowCustomResolution { get; set; } = -1;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public Texture cookie { get; set; }
        public Flare flare { get; set; }
    }

    public sealed class Flare : Object { }

    public sealed class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public Flare flare { get; set; }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
        /// <summary>
        /// Always Linear here, whatever the project's colour space setting, unlike Unity.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static float lodBias { get; set; } = 1f;
        public static int antiAliasing { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These device values are fixed here rather than read from the graphics hardware as in
        /// Unity.
        /// </summary>
        public static int graphicsDeviceID => 0;
        public static int graphicsDeviceVendorID => 0;
        public static bool graphicsUVStartsAtTop => false;
        public static int maxTextureSize => 16384;
        public static bool supportsAsyncGPUReadback => false;
        public static bool supportsMotionVectors => true;
        /// <summary>
        /// Every format reports as supported here, whereas Unity checks the device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class Graphics
    {
        // A blit copies what the source holds (its clear colour) into the destination; nothing is drawn.
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest);
        /// <summary>
        /// Blitting to the screen does nothing here, unlike Unity, which draws the source.
        /// </summary>
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest);

        private static void Copy(Texture source, RenderTexture dest)
        {
            if (dest != null && source is RenderTexture rt) dest.m_Clear = rt.m_Clear;
        }

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static void SetRenderTarget(RenderTexture rt, int mipLevel) => RenderTexture.active = rt;
        /// <summary>
        /// Draws nothing here; Unity queues the mesh for rendering.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int TRIANGLE_STRIP = 5;
        public const int QUADS = 7;
        public const int LINES = 1;
        public const int LINE_STRIP = 2;

        private static readonly Stack<Matrix4x4> s_Stack = new Stack<Matrix4x4>();
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static bool sRGBWrite { get; set; }

        public static void PushMatrix() => s_Stack.Push(modelview);
        public static void PopMatrix() { if (s_Stack.Count > 0) modelview = s_Stack.Pop(); }
        /// <summary>
        /// The immediate-mode calls below draw nothing here, unlike Unity's GL.
        /// </summary>
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Color(Color c) { }
        public static void Viewport(Rect pixelRect) { }
        public static void Flush() { }

        // Clearing the active render texture sets the colour it holds.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.m_Clear = backgroundColor;
        }

        // The engine's projection for the graphics device; the stand-in's device uses the OpenGL convention unchanged.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
