/*
 * Renders a preview image of a world-editor object template into a RawImage, caching results in a
 * static dictionary shared by every thumbnail. Start waits on a static flag so renders run one at
 * a time, loads the model under a hidden stage through
 * SPTVFXWorldEditorController.CreateThumbnailModel, frames it with its own orthographic camera and
 * light, reads the pixels into a Texture2D, then destroys the stage. Thrown errors show "Preview
 * unavailable" in the placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

internal sealed class ObjectThumbnail : MonoBehaviour
{
    /// <summary>
    /// Start reads these; a null Template skips rendering, while Image and Placeholder are used
    /// without null checks on the success paths.
    /// </summary>
    internal SPTVFXWorldEditorController.ObjectTemplate Template;
    internal RawImage Image;
    internal TextMeshProUGUI Placeholder;

    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Cache and Order are shared across all thumbnails: Order holds keys in insertion order so the
    /// oldest entries can be evicted once more than 96 are queued.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new();
    private static readonly Queue<string> Order = new();
    /// <summary>
    /// True while any instance is rendering; other instances loop on Task.Yield until it clears.
    /// </summary>
    private static bool _rendering;

    private void OnDestroy()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private async void Start()
    {
        if (Template == null)
        {
            return;
        }

        var key = Template.Key + "|" + Template.Path;
        // Unity's overloaded == makes this == null true after the component is destroyed, which
        // ends the wait.
        while (_rendering && this != null && gameObject.activeInHierarchy)
        {
            await Task.Yield();
        }

        if (this == null || !gameObject.activeInHierarchy)
        {
            return;
        }

        if (Cache.TryGetValue(key, out var cached) && cached != null)
        {
            Image.texture = cached;
            Image.color = Color.white;
            Placeholder.gameObject.SetActive(false);
            return;
        }
        _rendering = true;
        GameObject stage = null;
        RenderTexture target = null;
        var cleanup = new List<IDisposable>();
        try
        {
            try
            {
                stage = new GameObject("SPTVFX thumbnail stage");
                stage.SetActive(false);
                stage.transform.position = new Vector3(5000f, 5000f, 5000f);
                var model = await SPTVFXWorldEditorController.CreateThumbnailModel(Template, stage.transform, cleanup, _cancellation.Token);
                if (this == null || !gameObject.activeInHierarchy || model == null)
                {
                    return;
                }

                // Disabling every Behaviour and Collider stops the model's scripts and physics
                // from acting while it is briefly active.
                foreach (var behaviour in model.GetComponentsInChildren<Behaviour>(true))
                {
                    behaviour.enabled = false;
                }

                foreach (var collider in model.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }

                foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                {
                    // Layer 31 matches the int.MinValue culling masks (only bit 31 set) given to
                    // the camera and light below, so they see and light only this model.
                    transform.gameObject.layer = 31;
                }

                foreach (var group in model.GetComponentsInChildren<LODGroup>(true))
                {
                    group.ForceLOD(0);
                }

                model.SetActive(true);
                stage.SetActive(true);

                // Without the include-inactive flag only active renderers are gathered, and
                // particle and line renderers are left out of the framing bounds.
                var renderers = model.GetComponentsInChildren<Renderer>()
                    .Where(r => r.enabled && r is not ParticleSystemRenderer && r is not LineRenderer)
                    .ToArray();
                if (renderers.Length == 0)
                {
                    return;
                }

                foreach (var renderer in renderers)
                {
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                }

                var bounds = renderers[0].bounds;
                foreach (var renderer in renderers)
                {
                    bounds.Encapsulate(renderer.bounds);
                }

                var cameraObject = new GameObject("Thumbnail camera");
                cameraObject.transform.SetParent(stage.transform, false);
                var camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.cullingMask = int.MinValue;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.075f, 0.085f, 0.1f);
                camera.orthographic = true;
                camera.cameraType = CameraType.Preview;
                camera.renderingPath = RenderingPath.Forward;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                camera.useOcclusionCulling = false;
                // Example: extents (1,1,1) give radius about 1.732, orthographic size about 1.87,
                // far plane about 21.8, and a camera about 6.93 units from the centre along
                // normalized (1, 0.6, 1). The 0.015 floor keeps tiny models from collapsing the
                // view.
                var radius = Mathf.Max(0.015f, bounds.extents.magnitude);
                camera.orthographicSize = radius * 1.08f;
                camera.nearClipPlane = 0.001f;
                camera.farClipPlane = radius * 12f + 1f;
                camera.transform.position = bounds.center + new Vector3(1f, 0.6f, 1f).normalized * radius * 4f;
                camera.transform.LookAt(bounds.center);

                var lightObject = new GameObject("Thumbnail lighting");
                lightObject.transform.SetParent(stage.transform, false);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.7f;
                light.cullingMask = int.MinValue;
                light.shadows = LightShadows.None;
                light.transform.rotation = Quaternion.Euler(45f, -35f, 0f);

                target = new RenderTexture(192, 108, 24);
                target.Create();
                camera.targetTexture = target;
                Texture2D texture = null;
                using (new ThumbnailRenderScope(stage.transform))
                {
                    camera.Render();
                    texture = new Texture2D(192, 108, TextureFormat.RGB24, false);
                    try
                    {
                        RenderTexture.active = target;
                        texture.ReadPixels(new Rect(0, 0, 192, 108), 0, 0);
                        // Passing true for makeNoLongerReadable drops the CPU-side copy once the
                        // pixels are uploaded.
                        texture.Apply(false, true);
                    }
                    catch
                    {
                        UnityEngine.Object.Destroy(texture);
                        throw;
                    }
                }

                Cache[key] = texture;
                Order.Enqueue(key);
                Image.texture = texture;
                Image.color = Color.white;
                Placeholder.gameObject.SetActive(false);
                // Eviction follows insertion order, not use: cache hits do not re-queue their key.
                while (Order.Count > 96)
                {
                    var oldKey = Order.Dequeue();
                    if (Cache.TryGetValue(oldKey, out var old))
                    {
                        Cache.Remove(oldKey);
                        UnityEngine.Object.Destroy(old);
                    }
                }
            }
            catch (Exception)
            {
                // Early returns inside the try skip this and leave the placeholder as it was; only
                // thrown exceptions set the message.
                if (Placeholder != null)
                {
                    Placeholder.text = "Preview unavailable";
                }
            }
        }
        finally
        {
            if (stage != null)
            {
                stage.SetActive(false);
                UnityEngine.Object.Destroy(stage);
            }
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
            try
            {
                // Object.Destroy is deferred, so yielding first lets the stage be destroyed before
                // the objects collected in cleanup are disposed.
                await Task.Yield();
                foreach (var resource in cleanup)
                {
                    resource?.Dispose();
                }
            }
            finally
            {
                // The nested finally clears the flag even if a Dispose call throws, so waiting
                // thumbnails are not blocked forever.
                _rendering = false;
            }
        }
    }
}
