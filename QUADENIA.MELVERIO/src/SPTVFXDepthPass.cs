/*
 * Shows linear scene depth by attaching a command buffer to the effect camera that draws a
 * fullscreen triangle with the post-processing debug-overlay shader after everything else renders.
 * SetActive binds the most recently enabled instance to the current effect camera and subscribes
 * BeforeCull, which re-records the buffer each frame against the SSAA target or the camera target.
 * Release undoes the binding. It is reached from SetActive, from BeforeCull and Update when the
 * effect camera changes, and from OnDisable.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Linear scene-depth view drawn from the effect camera's own depth
    /// texture, with no secondary depth camera.
    /// </summary>
    public sealed class SPTVFXDepthPass : MonoBehaviour
    {
        /// <summary>
        /// Reads the layer's private resources field through Harmony; if the field is not found
        /// this is null, and the shader lookup falls back to Shader.Find.
        /// </summary>
        private static readonly FieldInfo ResourcesField = AccessTools.Field(
            typeof(PostProcessLayer),
            "m_Resources"
        );

        private static SPTVFXDepthPass _instance;
        private Camera _camera;
        private Material _material;
        private CommandBuffer _commands;

        private void OnEnable()
        {
            // The last enabled instance becomes the one SetActive drives.
            _instance = this;
        }

        internal static bool Active
        {
            get
            {
                return _instance != null && _instance._camera != null;
            }
        }

        internal static bool SetActive(bool active)
        {
            SPTVFXDepthPass instance = _instance;
            if (instance == null)
                return false;

            // Releasing first means repeated calls never stack command buffers or subscribe
            // BeforeCull twice; passing false just leaves the pass released and returns true.
            instance.Release();
            if (!active)
                return true;

            Camera camera = SPTVFXDirectorFxController.EffectCamera;
            PostProcessLayer layer = camera != null
                ? camera.GetComponent<PostProcessLayer>()
                : null;
            PostProcessResources resources = layer != null
                ? ResourcesField?.GetValue(layer) as PostProcessResources
                : null;
            Shader shader = resources?.shaders?.debugOverlays
                ?? Shader.Find("Hidden/PostProcessing/Debug/Overlays");
            // On this failure nothing has been allocated yet and the pass stays off.
            if (camera == null || shader == null || !shader.isSupported)
                return false;

            instance._camera = camera;
            instance._material = new Material(shader)
            {
                name = "SPTVFX linear depth",
                hideFlags = HideFlags.HideAndDontSave,
            };
            instance._material.SetVector("_Params", new Vector4(1f, 0f, 0f, 0f));
            instance._commands = new CommandBuffer { name = "SPTVFX depth pass" };
            camera.AddCommandBuffer(CameraEvent.AfterEverything, instance._commands);
            // onPreCull fires for every camera, so BeforeCull filters on the bound one.
            Camera.onPreCull += instance.BeforeCull;
            return true;
        }

        private void BeforeCull(Camera camera)
        {
            if (camera != _camera)
                return;
            if (camera != SPTVFXDirectorFxController.EffectCamera)
            {
                Release();
                return;
            }
            // Re-enabled every frame so the camera keeps producing the depth texture this pass
            // draws from.
            camera.depthTextureMode |= DepthTextureMode.Depth;
            // Clearing before re-recording keeps commands from piling up frame after frame.
            _commands.Clear();
            var ssaa = camera.GetComponent<SSAA>();
            RenderTargetIdentifier target = ssaa != null && ssaa.enabled
                ? ssaa.GetRTIdentifier()
                : BuiltinRenderTextureType.CameraTarget;
            _commands.SetRenderTarget(target);
            _commands.DrawMesh(
                RuntimeUtilities.fullscreenTriangle,
                Matrix4x4.identity,
                _material,
                0,
                0
            );
        }

        private void Update()
        {
            if (_camera != null && _camera != SPTVFXDirectorFxController.EffectCamera)
                Release();
        }

        private void Release()
        {
            // Removing a handler that is not subscribed does nothing, so Release can run any
            // number of times.
            Camera.onPreCull -= BeforeCull;
            if (_camera != null && _commands != null)
                _camera.RemoveCommandBuffer(CameraEvent.AfterEverything, _commands);
            _commands?.Release();
            _commands = null;
            if (_material != null)
                Destroy(_material);
            _material = null;
            _camera = null;
        }

        private void OnDisable()
        {
            Release();
            if (_instance == this)
                _instance = null;
        }
    }
}
