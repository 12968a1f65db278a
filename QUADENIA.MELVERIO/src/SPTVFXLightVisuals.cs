using System;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Beam mask, visible emitter and shadow settings of an editor light. Saved with world edits and
    /// demo light keys; Sanitize keeps every value inside the range the inspector offers.
    /// </summary>
    [Serializable]
    public sealed class DemoLightOptics
    {
        /// <summary>"None", "Round", "Oval", "Rectangle" or "Cutoff".</summary>
        public string Shape = "None";
        /// <summary>"Off", "Disc", "Rectangle" or "Sphere".</summary>
        public string Emitter = "Off";
        /// <summary>"Soft", "Hard" or "Off", for the main light and a fixture's spill light.</summary>
        public string Shadows = "Soft";
        public string SpillShadows = "Soft";
        /// <summary>Beam mask size as fractions of the cone.</summary>
        public float Width = 1f, Height = 1f, Softness = .2f, Cutoff;
        /// <summary>Emitter surface size in metres, bloom brightness and offset along local +Z.</summary>
        public float EmitterWidth = .1f, EmitterHeight = .1f, Emission = 1f, EmitterOffset;
        public float ShadowStrength = 1f, ShadowBias = .05f, NormalBias = .4f, NearPlane = .2f;

        internal DemoLightOptics Copy() => (DemoLightOptics)MemberwiseClone();

        /// <summary>
        /// NaN and infinity give the fallback; anything else is clamped into [min, max].
        /// </summary>
        internal static float Clamp(float value, float min, float max, float fallback)
            => float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));

        private static string Choice(string value, string fallback, params string[] choices)
            => Array.IndexOf(choices, value) >= 0 ? value : fallback;

        internal void Sanitize()
        {
            Shape = Choice(Shape, "None", "None", "Round", "Oval", "Rectangle", "Cutoff");
            Emitter = Choice(Emitter, "Off", "Off", "Disc", "Rectangle", "Sphere");
            Shadows = Choice(Shadows, "Soft", "Soft", "Hard", "Off");
            SpillShadows = Choice(SpillShadows, "Soft", "Soft", "Hard", "Off");
            Width = Clamp(Width, .05f, 1f, 1f); Height = Clamp(Height, .05f, 1f, 1f);
            Softness = Clamp(Softness, .01f, 1f, .2f); Cutoff = Clamp(Cutoff, -.9f, .9f, 0f);
            EmitterWidth = Clamp(EmitterWidth, .01f, 2f, .1f); EmitterHeight = Clamp(EmitterHeight, .01f, 2f, .1f);
            Emission = Clamp(Emission, 0f, 30f, 1f); EmitterOffset = Clamp(EmitterOffset, -2f, 2f, 0f);
            ShadowStrength = Clamp(ShadowStrength, 0f, 1f, 1f); ShadowBias = Clamp(ShadowBias, 0f, 2f, .05f);
            NormalBias = Clamp(NormalBias, 0f, 3f, .4f); NearPlane = Clamp(NearPlane, .01f, 2f, .2f);
        }

        /// <summary>
        /// Beam mask at a point of the cone's cross-section, x and y in -1..1: 1 inside the shape,
        /// fading to 0 over the softness band at its edge.
        /// </summary>
        internal float Mask(float x, float y)
        {
            float edge;
            switch (Shape)
            {
                case "Round": edge = Mathf.Sqrt(x * x + y * y) / Width; break;
                case "Oval": edge = Mathf.Sqrt(x * x / (Width * Width) + y * y / (Height * Height)); break;
                case "Rectangle": edge = Mathf.Max(Mathf.Abs(x) / Width, Mathf.Abs(y) / Height); break;
                case "Cutoff":
                    // A round beam with everything above the cutoff line removed.
                    edge = Mathf.Max(Mathf.Sqrt(x * x + y * y) / Width, 1f + (y - Cutoff) / Mathf.Max(.01f, Softness));
                    break;
                default: return 1f;
            }
            return 1f - Mathf.Clamp01((edge - (1f - Softness)) / Mathf.Max(.01f, Softness));
        }

        internal int MaskFingerprint()
            => (Shape ?? "").GetHashCode() * 31 + Width.GetHashCode() * 17 + Height.GetHashCode() * 13 +
               Softness.GetHashCode() * 7 + Cutoff.GetHashCode();
    }

    /// <summary>
    /// Added to an editor light's root. Projects the optics' beam mask as the spot cookie and shows
    /// the emitter surface at the light origin, coloured by the light and following its flicker.
    /// </summary>
    internal sealed class SPTVFXLightVisuals : MonoBehaviour
    {
        private const int CookieSize = 64;
        private Texture2D _cookie;
        private int _cookieSignature;
        private GameObject _emitter;
        private string _emitterShape;
        private Renderer _emitterRenderer;
        private Material _emitterMaterial;
        private bool _emitterEnabled;

        internal void SetEmitterEnabled(bool enabled)
        {
            _emitterEnabled = enabled;
            if (!enabled && _emitter != null) _emitter.SetActive(false);
        }

        internal void Apply(Light light, DemoLightOptics optics, float flicker)
        {
            if (light == null || optics == null) return;
            light.cookie = light.type == LightType.Spot && optics.Shape != "None" ? Cookie(optics) : null;
            if (!_emitterEnabled)
            {
                if (_emitter != null) _emitter.SetActive(false);
                return;
            }
            EnsureEmitter(optics.Emitter);
            _emitter.SetActive(true);
            bool sphere = optics.Emitter == "Sphere";
            _emitter.transform.localPosition = new Vector3(0f, 0f, optics.EmitterOffset);
            _emitter.transform.localRotation = optics.Emitter == "Disc" ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            // A disc is a flattened cylinder, so its thickness sits on the cylinder's y axis.
            _emitter.transform.localScale = optics.Emitter == "Disc"
                ? new Vector3(optics.EmitterWidth, .002f, optics.EmitterHeight)
                : new Vector3(optics.EmitterWidth, sphere ? optics.EmitterWidth : optics.EmitterHeight, sphere ? optics.EmitterWidth : 1f);
            Color color = light.color * (optics.Emission * flicker);
            color.a = 1f;
            _emitterMaterial.color = color;
            SyncVisibility(light);
        }

        /// <summary>
        /// The emitter shows only while it is enabled and its light is on.
        /// </summary>
        internal void SyncVisibility(Light light)
        {
            if (_emitterRenderer != null) _emitterRenderer.enabled = _emitterEnabled && light != null && light.enabled;
        }

        private void EnsureEmitter(string shape)
        {
            if (_emitter != null && _emitterShape == shape) return;
            if (_emitter != null) Destroy(_emitter);
            PrimitiveType type = shape == "Sphere" ? PrimitiveType.Sphere : shape == "Disc" ? PrimitiveType.Cylinder : PrimitiveType.Quad;
            _emitter = GameObject.CreatePrimitive(type);
            _emitter.name = "SPTVFX light emitter";
            // The surface is only seen; it must not be picked or collide.
            Collider collider = _emitter.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            _emitter.transform.SetParent(transform, false);
            _emitterShape = shape;
            _emitterRenderer = _emitter.GetComponent<Renderer>();
            _emitterRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _emitterRenderer.receiveShadows = false;
            if (_emitterMaterial == null)
                _emitterMaterial = new Material(Shader.Find("Unlit/Color")) { name = "SPTVFX light emitter" };
            _emitterRenderer.sharedMaterial = _emitterMaterial;
        }

        private Texture2D Cookie(DemoLightOptics optics)
        {
            int signature = optics.MaskFingerprint();
            if (_cookie != null && signature == _cookieSignature) return _cookie;
            if (_cookie == null)
                _cookie = new Texture2D(CookieSize, CookieSize, TextureFormat.RGBA32, false, true)
                { name = "SPTVFX beam mask", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[CookieSize * CookieSize];
            for (int y = 0; y < CookieSize; y++)
                for (int x = 0; x < CookieSize; x++)
                {
                    byte value = (byte)Math.Round(optics.Mask(x / (CookieSize - 1f) * 2f - 1f, y / (CookieSize - 1f) * 2f - 1f) * 255f);
                    pixels[y * CookieSize + x] = new Color32(255, 255, 255, value);
                }
            _cookie.SetPixels32(pixels);
            _cookie.Apply(false);
            _cookieSignature = signature;
            return _cookie;
        }

        [UsedImplicitly]
        private void OnDestroy()
        {
            if (_cookie != null) Destroy(_cookie);
            if (_emitterMaterial != null) Destroy(_emitterMaterial);
            if (_emitter != null) Destroy(_emitter);
        }
    }
}
