/*
 * Letterboxes or pillarboxes a camera's image to a chosen aspect ratio by painting black bars
 * outside a centered rectangle, leaving the texture size unchanged. ContentRect works out that
 * rectangle in 0 to 1 coordinates, and Paint draws the bars into a render texture with
 * immediate-mode GL. OnRenderImage decides, from the SSAA and post-processing components on the
 * same camera, whether to paint an extra target and whether the blit must flip vertically. A Ratio
 * of 0 turns the mask off.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO
{
    [RequireComponent(typeof(Camera))]
    public sealed class SPTVFXAspectMask : MonoBehaviour
    {
        /// <summary>
        /// Width over height of the visible area; 0 or less skips painting.
        /// </summary>
        internal float Ratio;
        Material _material;
        SSAAPropagator _propagator;
        SSAAImpl _compositor;
        PostProcessLayer _layer;
        Camera _camera;

        void Awake()
        {
            _camera = GetComponent<Camera>();
            _propagator = GetComponent<SSAAPropagator>();
            _compositor = GetComponent<SSAAImpl>();
            _layer = GetComponent<PostProcessLayer>();
        }

        /// <summary>
        /// With output 16:9 (1.778) and ratio 2.39, width is 1 and height 0.744, giving rect (0,
        /// 0.128, 1, 0.744) with bars top and bottom; ratio 1 instead gives width 0.5625 and side
        /// bars.
        /// </summary>
        internal static Rect ContentRect(float outputAspect, float ratio)
        {
            // Bounded inputs keep the mask valid even for corrupted values.
            ratio = CameraFilterState.Bound(ratio, 0f, 3f);
            // The 0.01 floor prevents division by zero, and a non-finite aspect falls back to
            // square.
            outputAspect = CameraFilterState.Bound(outputAspect, 0.01f, 100f, 1f);
            if (ratio <= 0f) return new Rect(0, 0, 1, 1);
            float width = Math.Min(1f, ratio / outputAspect);
            float height = Math.Min(1f, outputAspect / ratio);
            return new Rect((1f - width) * .5f, (1f - height) * .5f, width, height);
        }

        internal void Paint(RenderTexture target, float outputAspect)
        {
            if (Ratio <= 0f) return;
            // Built once and hidden from saving; OnDestroy frees it.
            if (_material == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null || !shader.isSupported) return;
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // One/Zero blending overwrites the pixels, and with depth writes off, ZTest Always
                // and no culling, every bar is drawn regardless of depth or winding.
                _material.SetInt("_SrcBlend", (int)BlendMode.One);
                _material.SetInt("_DstBlend", (int)BlendMode.Zero);
                _material.SetInt("_ZWrite", 0);
                _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            Rect safe = ContentRect(outputAspect, Ratio);
            // The active texture is saved and put back in finally, so the caller's target survives
            // even if drawing throws.
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = target;
            GL.PushMatrix();
            try
            {
                GL.LoadOrtho();
                _material.SetPass(0);
                GL.Begin(GL.QUADS);
                GL.Color(Color.black);
                void Quad(float x0, float y0, float x1, float y1)
                {
                    GL.Vertex3(x0, y0, 0); GL.Vertex3(x1, y0, 0);
                    GL.Vertex3(x1, y1, 0); GL.Vertex3(x0, y1, 0);
                }
                // Full-height side bars first, then top and bottom bars between them; a side that
                // needs no bar becomes a zero-area quad.
                Quad(0, 0, safe.xMin, 1);
                Quad(safe.xMax, 0, 1, 1);
                Quad(safe.xMin, 0, safe.xMax, safe.yMin);
                Quad(safe.xMin, safe.yMax, safe.xMax, 1);
                GL.End();
            }
            finally
            {
                GL.PopMatrix();
                RenderTexture.active = old;
            }
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Components are looked up again because they may be added after Awake.
            if (_propagator == null) _propagator = GetComponent<SSAAPropagator>();
            if (_compositor == null) _compositor = GetComponent<SSAAImpl>();
            if (_layer == null) _layer = GetComponent<PostProcessLayer>();
            bool owns = _propagator != null && (_propagator.isActiveAndEnabled
                || (_layer != null && _layer.isActiveAndEnabled));
            RenderTexture target = null, unused = null;
            // When the SSAA propagator owns rendering and the compositor is off, the propagator's
            // target is masked too.
            if (owns && (_compositor == null || !_compositor.isActiveAndEnabled)
                && _propagator.GetSourceDestination(ref target, ref unused)
                && target != null)
                Paint(target, _camera.aspect);
            // A blit scaled (1, -1) and offset (0, 1) flips the image vertically for these
            // upside-down cases.
            if ((destination == null && SystemInfo.graphicsUVStartsAtTop && owns)
                || (_compositor != null && _compositor.isActiveAndEnabled && !_compositor.FlippedV))
                Graphics.Blit(source, destination, new Vector2(1, -1), new Vector2(0, 1));
            else Graphics.Blit(source, destination);
            // Painting after the blit keeps the bars on top of the final image; a null destination
            // means the screen.
            Paint(destination, _camera.aspect);
        }

        void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }
    }
}
