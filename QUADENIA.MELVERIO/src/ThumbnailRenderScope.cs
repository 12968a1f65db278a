/*
 * The field initialisers record the camera callbacks, active render texture, sRGB flag, fog and
 * ambient settings. The constructor clears the callbacks, turns fog off, sets a flat grey ambient
 * and strips the top layer from outside lights. Dispose writes all of it back, so callers wrap the
 * thumbnail render in a using block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    // Isolates a thumbnail render from camera callbacks, fog, ambient light and outside lights; Dispose restores them.
    internal sealed class ThumbnailRenderScope : IDisposable {
        /// <summary>
        /// Field initialisers run before the constructor body, so these are the values from before
        /// any change.
        /// </summary>
        private readonly Camera.CameraCallback _preCull = Camera.onPreCull;
        private readonly Camera.CameraCallback _preRender = Camera.onPreRender;
        private readonly Camera.CameraCallback _postRender = Camera.onPostRender;
        private readonly RenderTexture _active = RenderTexture.active;
        private readonly bool _srgb = GL.sRGBWrite;
        private readonly bool _fog = RenderSettings.fog;
        private readonly UnityEngine.Rendering.AmbientMode _ambientMode = RenderSettings.ambientMode;
        private readonly Color _ambient = RenderSettings.ambientLight, _sky = RenderSettings.ambientSkyColor, _equator = RenderSettings.ambientEquatorColor, _ground = RenderSettings.ambientGroundColor;
        private readonly float _intensity = RenderSettings.ambientIntensity;
        private readonly UnityEngine.Rendering.SphericalHarmonicsL2 _probe = RenderSettings.ambientProbe;
        private readonly List<KeyValuePair<Light, int>> _lights = new List<KeyValuePair<Light, int>>();
        internal ThumbnailRenderScope(Transform stage) {
            try {
                // Clearing the global callbacks keeps other components' per-camera work out of the
                // thumbnail render.
                Camera.onPreCull = null; Camera.onPreRender = null; Camera.onPostRender = null;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(.4f, .42f, .46f);
                RenderSettings.ambientIntensity = 1;
                // int.MinValue is the bit for layer 31. Enabled lights outside the stage that
                // light that layer lose the bit, and only those lights are recorded with their old
                // mask. Example: a mask of -1, all layers, becomes int.MaxValue.
                foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
                    if (light.enabled && !light.transform.IsChildOf(stage) && (light.cullingMask & int.MinValue) != 0) {
                        _lights.Add(new KeyValuePair<Light, int>(light, light.cullingMask));
                        light.cullingMask &= int.MaxValue;
                    }
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Lights destroyed in the meantime are skipped. The active render texture and sRGB flag
        /// are restored as well, since the render inside the scope may change them.
        /// </summary>
        public void Dispose() {
            foreach (KeyValuePair<Light, int> light in _lights) if (light.Key != null) light.Key.cullingMask = light.Value;
            RenderSettings.fog = _fog; RenderSettings.ambientMode = _ambientMode;
            RenderSettings.ambientLight = _ambient; RenderSettings.ambientSkyColor = _sky; RenderSettings.ambientEquatorColor = _equator; RenderSettings.ambientGroundColor = _ground;
            RenderSettings.ambientIntensity = _intensity; RenderSettings.ambientProbe = _probe;
            RenderTexture.active = _active; GL.sRGBWrite = _srgb;
            Camera.onPreCull = _preCull; Camera.onPreRender = _preRender; Camera.onPostRender = _postRender;
        }
    }
}
