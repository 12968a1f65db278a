// Stands in for the Unity engine's post-processing package UnityEngine.Rendering.PostProcessing (PostProcessLayer,
// PostProcessManager, PostProcessResources, PostProcessBundle, PostProcessEffectSettings and renderers, parameter overrides,
// LensDistortion, ColorGrading, MotionBlur): a layer holds one settings object per effect and, as the package does, asks the
// manager to update them when its camera renders (OnPreCull). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() { }
        public ParameterOverride(T value) { this.value = value; }
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }

    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    [Serializable]
    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter intensityX = new FloatParameter { value = 1f };
        public FloatParameter intensityY = new FloatParameter { value = 1f };
        public FloatParameter centerX = new FloatParameter();
        public FloatParameter centerY = new FloatParameter();
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    [Serializable]
    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public FloatParameter temperature = new FloatParameter();
        public FloatParameter tint = new FloatParameter();
        public FloatParameter hueShift = new FloatParameter();
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter contrast = new FloatParameter();
    }

    [Serializable]
    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }

    public abstract class PostProcessEffectRenderer
    {
        public virtual DepthTextureMode GetCameraFlags() => DepthTextureMode.None;
    }

    public abstract class PostProcessEffectRenderer<T> : PostProcessEffectRenderer where T : PostProcessEffectSettings
    {
        public T settings { get; internal set; }
    }

    internal sealed class MotionBlurRenderer : PostProcessEffectRenderer<MotionBlur>
    {
        public override DepthTextureMode GetCameraFlags() => DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
    }

    internal sealed class PlainRenderer : PostProcessEffectRenderer { }

    public sealed class PostProcessBundle
    {
        internal PostProcessBundle(PostProcessEffectSettings settings)
        {
            this.settings = settings;
            renderer = settings is MotionBlur blur ? new MotionBlurRenderer { settings = blur } : new PlainRenderer();
        }

        public PostProcessEffectSettings settings { get; }
        internal PostProcessEffectRenderer renderer { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PostProcessAttribute : Attribute { }

    public sealed class PostProcessResources : ScriptableObject
    {
        [Serializable]
        public sealed class Shaders
        {
            public Shader motionBlur;
            public Shader debugOverlays;
        }

        public Shaders shaders = new Shaders();
    }

    public static class RuntimeUtilities
    {
        private static Mesh s_FullscreenTriangle;

        // One triangle covering the whole screen in clip space.
        public static Mesh fullscreenTriangle
        {
            get
            {
                if (s_FullscreenTriangle) return s_FullscreenTriangle;
                s_FullscreenTriangle = new Mesh { name = "Fullscreen Triangle" };
                s_FullscreenTriangle.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(-1f, 3f, 0f), new Vector3(3f, -1f, 0f) };
                s_FullscreenTriangle.SetTriangles(new[] { 0, 1, 2 }, 0, false);
                return s_FullscreenTriangle;
            }
        }
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;
        public static PostProcessManager instance => s_Instance ?? (s_Instance = new PostProcessManager());

        /// <summary>
        /// Only these three effect types are registered in this stub, each with an argument-less
        /// attribute; the package fills this map by scanning loaded assemblies for settings types
        /// that carry PostProcessAttribute, so its layers also hold bundles for its other effects.
        /// </summary>
        public readonly Dictionary<Type, PostProcessAttribute> settingsTypes = new Dictionary<Type, PostProcessAttribute>
        {
            { typeof(LensDistortion), new PostProcessAttribute() },
            { typeof(ColorGrading), new PostProcessAttribute() },
            { typeof(MotionBlur), new PostProcessAttribute() },
        };

        // Blends the volumes into the layer's settings; the stand-in scene has no volumes, so the settings stay as they are.
        public void UpdateSettings(PostProcessLayer postProcessLayer, Camera camera) { }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }

        [Serializable]
        public sealed class FogSettings
        {
            public bool enabled = true;
        }

        [SerializeField] private PostProcessResources m_Resources;
        private Dictionary<Type, PostProcessBundle> m_Bundles;

        public Antialiasing antialiasingMode = Antialiasing.None;
        public FogSettings fog = new FogSettings();
        public bool haveBundlesBeenInited => m_Bundles != null;

        // The depth textures the enabled effects need from the camera.
        public DepthTextureMode cameraDepthFlags
        {
            get
            {
                var flags = DepthTextureMode.None;
                if (m_Bundles != null)
                    foreach (PostProcessBundle bundle in m_Bundles.Values)
                        if (bundle.settings.enabled.value) flags |= bundle.renderer.GetCameraFlags();
                if (antialiasingMode == Antialiasing.TemporalAntialiasing) flags |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
                if (fog.enabled) flags |= DepthTextureMode.Depth;
                return flags;
            }
        }

        public void Init(PostProcessResources resources)
        {
            if (resources != null) m_Resources = resources;
            if (m_Bundles == null)
                m_Bundles = PostProcessManager.instance.settingsTypes.Keys.ToDictionary(t => t, t => new PostProcessBundle((PostProcessEffectSettings)ScriptableObject.CreateInstance(t)));
        }

        private void OnEnable() => Init(null);

        /// <summary>
        /// In this stub, OnPreCull stops after the settings update; the package's OnPreCull goes on
        /// to build the command buffers that render the enabled effects.
        /// </summary>
        private void OnPreCull()
        {
            Camera cam = GetComponent<Camera>();
            PostProcessManager.instance.UpdateSettings(this, cam);
        }

        /// <summary>
        /// Does nothing in this stub; in the package it clears the temporal history kept by the
        /// layer's effects and antialiasing.
        /// </summary>
        public void ResetHistory() { }

        public T GetSettings<T>() where T : PostProcessEffectSettings => (T)GetBundle(typeof(T))?.settings;
        public PostProcessBundle GetBundle<T>() where T : PostProcessEffectSettings => GetBundle(typeof(T));
        public PostProcessBundle GetBundle(Type settingsType)
        {
            if (m_Bundles == null) Init(null);
            // An unregistered settings type gives null in this stub; the package looks the bundle
            // up directly and fails for such a type.
            return m_Bundles.TryGetValue(settingsType, out PostProcessBundle bundle) ? bundle : null;
        }
    }
}
