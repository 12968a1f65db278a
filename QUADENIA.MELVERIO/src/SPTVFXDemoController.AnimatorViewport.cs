/*
 * Drives the actor animator's preview panel. It lists saved poses with thumbnails, maps pointer
 * positions between the screen and the preview render texture, and builds a private stage with a
 * ground grid and two lights. Each frame it renders either the isolated actor or the full world
 * into that texture. BeginAnimatorPreview must run first: it creates the preview camera, stage,
 * grid material and the world light list that RenderActorAnimator, RenderAnimatorViewport and
 * RenderAnimatorWorldPreview rely on. Both render paths temporarily change layers, lights, render
 * settings or the scene camera and put them back in finally blocks. EndAnimatorPreview destroys
 * what Begin created and restores the scene camera's enabled state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Koenigz.PerfectCulling;
using TMPro;
using UnityEngine;

namespace QUADENIA.MELVERIO;

public sealed partial class SPTVFXDemoController : MonoBehaviour
{
    /// <summary>
    /// Rebuilds the visible pose rows from a case-insensitive substring filter; an empty query
    /// matches every pose because IndexOf of an empty string returns 0. The offset is clamped so
    /// the last page still fills four slots: with 10 matches the offset stays within 0..6, and with
    /// 3 or fewer it is forced to 0.
    /// </summary>
    private void RefreshAnimatorPoseRows()
    {
        // Runs before the rows are rebuilt because every row that finds a preview file adds a new
        // texture to _animatorPoseTextures below.
        ReleaseAnimatorPoseTextures();
        _animatorPoseMatches.Clear();
        var query = _animatorPoseSearch.text.Trim();
        _animatorPoseMatches.AddRange(_animatorPoseAssets.Where(p => p.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
        _animatorPoseOffset = Mathf.Clamp(_animatorPoseOffset, 0, Math.Max(0, _animatorPoseMatches.Count - 4));
        for (var row = 0; row < _animatorPoseRows.Count; row++)
        {
            var index = _animatorPoseOffset + row;
            var active = index < _animatorPoseMatches.Count;
            _animatorPoseRows[row].gameObject.SetActive(active);
            _animatorPoseDeletes[row].gameObject.SetActive(active);
            if (!active) continue;
            var pose = _animatorPoseMatches[index];
            _animatorPoseRows[row].GetComponentInChildren<TextMeshProUGUI>().text = pose.Name;
            // A row is highlighted only when its pose Id equals the clipboard pose's Id; a null
            // clipboard highlights none.
            SetAnimatorButtonState(_animatorPoseRows[row], _animatorPoseClipboard?.Id == pose.Id);
            var path = Path.Combine(AnimatorPoseDirectory, pose.Id + ".png");
            try
            {
                // Only preview files smaller than 1 MiB are read. A missing or larger file creates
                // no texture, and any exception from the file system or decoding falls through to
                // the catch below.
                if (File.Exists(path) && new FileInfo(path).Length < 1024L * 1024L)
                {
                    // The 2x2 size is only a starting size, since LoadImage resizes the texture to
                    // the decoded image. The texture is tracked before decoding, so it is still in
                    // the list if decoding fails.
                    var texture = new Texture2D(2, 2);
                    _animatorPoseTextures.Add(texture);
                    if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                        _animatorPoseImages[row].texture = texture;
                }
            }
            catch
            {
                // The saved pose remains usable even if its preview image is missing or unreadable.
            }
            // Rows with no texture get a dark tint so the empty slot shows as a placeholder, not
            // as a white block.
            _animatorPoseImages[row].color = _animatorPoseImages[row].texture == null ? new Color(0.12f, 0.15f, 0.18f) : Color.white;
        }
        // When there are no matches the page label shows a message instead of a range.
        _animatorPosePage.text = _animatorPoseMatches.Count == 0
            ? "No saved poses match"
            : AnimatorListRange(_animatorPoseOffset, 4, _animatorPoseMatches.Count);
    }

    /// <summary>
    /// Highlights exactly one of the four scope buttons, the one whose index equals
    /// _animatorPoseScope, then shows hint text or the clipboard pose name.
    /// </summary>
    private void RefreshAnimatorPoseInfo()
    {
        for (var i = 0; i < 4; i++) SetAnimatorButtonState(_animatorPoseScopes[i], i == _animatorPoseScope);
        _animatorPoseInfo.text = _animatorPoseClipboard == null
            ? "Copy your current pose, or choose a saved pose below.\nChoose the body part to change, then Paste."
            : "Ready: " + _animatorPoseClipboard.Name + "\nPaste uses the scope above. Paste mirrored swaps left/right.";
    }

    /// <summary>
    /// Converts the clicked row to a match index through the scroll offset and ignores rows beyond
    /// the list. The pose is captured in the closure, so the item deleted after confirmation is the
    /// one shown when the click happened, even if the list changes in between.
    /// </summary>
    private void DeleteAnimatorPose(int row)
    {
        var index = _animatorPoseOffset + row;
        if (index >= _animatorPoseMatches.Count) return;
        var pose = _animatorPoseMatches[index];
        ConfirmWorkspaceAction("Delete saved pose", "Delete “" + pose.Name + "” from the pose library?\nYour animations stay unchanged.", "Delete", () =>
        {
            try
            {
                ActorPoseLibrary.Delete(AnimatorPoseDirectory, pose.Id);
                RefreshAnimatorPoses();
                _animatorStatus.text = "Pose moved to the recovery folder";
            }
            catch (Exception ex)
            {
                // On failure the exception message goes to the status line and the pose list is
                // not refreshed.
                _animatorStatus.text = ex.Message;
            }
        });
    }

    /// <summary>
    /// Camera for visibility decisions. While the animator is open, world mode with an animator
    /// camera uses the preview camera, and otherwise the scene camera captured in
    /// BeginAnimatorPreview is used. When it is closed, or there is no instance, Camera.main is
    /// used.
    /// </summary>
    internal static Camera WorldVisibilityCamera => _instance != null && _instance._animatorOpen
        ? _instance._animatorWorld && _instance._animatorCamera != null
            ? _instance._animatorCamera
            : _instance._animatorSceneCamera
        : Camera.main;

    /// <summary>
    /// While the animator is open the scene camera captured at Begin is reported, because the world
    /// preview borrows that camera to render.
    /// </summary>
    internal static Camera WorldRenderCamera => _instance != null && _instance._animatorOpen
        ? _instance._animatorSceneCamera
        : Camera.main;

    private Camera PoseViewCamera => _animatorOpen ? _animatorCamera : Camera.main;

    /// <summary>
    /// Turns a screen pointer into pixel coordinates of the camera's render target. When closed, it
    /// defers to ScreenCoordinates.ToRender on the main camera, or returns the screen point
    /// unchanged if there is none. When open, it maps into the viewport's local rect and scales to
    /// the texture: a local x at the rect centre of a 1024-wide texture gives 512. _animatorTexture
    /// must already exist.
    /// </summary>
    private Vector2 PoseCameraPointer(Vector2 screen)
    {
        if (!_animatorOpen)
        {
            var gameCamera = PoseViewCamera;
            return gameCamera == null ? screen : (Vector2)ScreenCoordinates.ToRender(gameCamera, screen);
        }
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_animatorViewport, screen,
            PoseCanvasCamera, out var local);
        return new Vector2(
            (local.x - _animatorViewport.rect.xMin) / _animatorViewport.rect.width * _animatorTexture.width,
            (local.y - _animatorViewport.rect.yMin) / _animatorViewport.rect.height * _animatorTexture.height);
    }

    /// <summary>
    /// Inverse of PoseCameraPointer: scales a preview-texture pixel position into the viewport
    /// rect, then converts that local point to screen space through the canvas camera.
    /// </summary>
    private Vector2 AnimatorScreenPoint(Vector3 cameraPoint)
    {
        var rect = _animatorViewport.rect;
        var local = new Vector3(
            rect.xMin + cameraPoint.x / _animatorTexture.width * rect.width,
            rect.yMin + cameraPoint.y / _animatorTexture.height * rect.height,
            0);
        return RectTransformUtility.WorldToScreenPoint(PoseCanvasCamera, _animatorViewport.TransformPoint(local));
    }

    /// <summary>
    /// Captures Camera.main and whether it was enabled so EndAnimatorPreview can restore it. The
    /// world output component is added disabled and is enabled only during a world render.
    /// </summary>
    private void BeginAnimatorPreview()
    {
        _animatorSceneCamera = Camera.main;
        _animatorSceneCameraEnabled = _animatorSceneCamera != null && _animatorSceneCamera.enabled;
        _animatorRenderedWorld = false;
        if (_animatorSceneCamera != null)
        {
            _animatorWorldOutput = _animatorSceneCamera.gameObject.AddComponent<AnimatorWorldPreviewOutput>();
            _animatorWorldOutput.enabled = false;
        }
        var cameraObject = new GameObject("Actor animator camera");
        _animatorCamera = cameraObject.AddComponent<Camera>();
        // Disabled so the preview camera draws only through the explicit Render calls in this
        // file.
        _animatorCamera.enabled = false;
        _animatorCamera.nearClipPlane = 0.02f;
        _animatorCamera.farClipPlane = 5000;
        // In world mode the preview camera's far plane matches the scene camera's, so both see the
        // same range.
        if (_animatorSceneCamera != null) _animatorCamera.farClipPlane = _animatorSceneCamera.farClipPlane;
        _animatorCamera.fieldOfView = 38;
        _animatorCamera.allowHDR = false;
        _animatorCamera.allowMSAA = false;
        _animatorCamera.useOcclusionCulling = false;
        _animatorCamera.renderingPath = RenderingPath.DeferredShading;

        _animatorStage = new GameObject("Actor animator stage");
        // The stage is kept inactive and is switched on only around the isolated render.
        _animatorStage.SetActive(false);
        // The grid material has depth writes and face culling turned off.
        _animatorGridMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
        _animatorGridMaterial.SetInt("_ZWrite", 0);
        _animatorGridMaterial.SetInt("_Cull", 0);
        var actor = AnimatorVisual?.Actor;
        var footprint = ImportedAnimatorOpen ? _importedAnimatorPlayer.transform.position : (Vector3)_animatorOrigin.Position;
        // Ground height is the imported model's lowest bound, or the lowest bone whose name ends
        // in "Foot". If no such bone exists, DefaultIfEmpty falls back to the origin's y.
        var groundY = ImportedAnimatorOpen ? ImportedAnimatorBounds().min.y : actor.BoneMap
            .Where(p => p.Value != null && p.Value.name.EndsWith("Foot", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value.position.y).DefaultIfEmpty(footprint.y).Min();
        _animatorGround = new Vector3(footprint.x, groundY, footprint.z);
        // The focus starts 0.95 units above the ground, with a fixed yaw, pitch and distance.
        // FrameImportedAnimator may replace these for imported models.
        _animatorFocus = _animatorGround + Vector3.up * 0.95f;
        _animatorYaw = 155;
        _animatorPitch = 12;
        _animatorDistance = 3.4f;
        if (ImportedAnimatorOpen) FrameImportedAnimator();
        // Draws 21 lines along each axis, 0.25 apart, over a 5 by 5 square. They are in
        // stage-local space, so they follow the stage once it is moved to the ground point. The
        // two centre lines get their own colours.
        for (var line = -10; line <= 10; line++)
        {
            var z = line * 0.25f;
            AddAnimatorGridLine(new Vector3(-2.5f, 0, z), new Vector3(2.5f, 0, z),
                line == 0 ? new Color(0.65f, 0.25f, 0.23f) : new Color(0.23f, 0.28f, 0.30f));
            AddAnimatorGridLine(new Vector3(z, 0, -2.5f), new Vector3(z, 0, 2.5f),
                line == 0 ? new Color(0.25f, 0.42f, 0.70f) : new Color(0.23f, 0.28f, 0.30f));
        }
        _animatorStage.transform.position = _animatorGround;
        _animatorKeyLight = AnimatorPreviewLight("Key", 1.25f);
        _animatorFillLight = AnimatorPreviewLight("Fill", 0.65f);
        // Lights are collected once, so lights created after Begin are not muted by isolated
        // renders. The two preview lights are excluded so they are never muted.
        _animatorWorldLights = UnityEngine.Object.FindObjectsOfType<Light>()
            .Where(l => l != _animatorKeyLight && l != _animatorFillLight)
            .ToArray();
        RefreshAnimatorPreviewRenderers();
    }

    /// <summary>
    /// Each grid line is a two-point LineRenderer on the preview layer, in local space under the
    /// stage, so the isolated camera's culling mask sees it and it moves with the stage.
    /// </summary>
    private void AddAnimatorGridLine(Vector3 a, Vector3 b, Color color)
    {
        var line = new GameObject("Ground grid");
        line.transform.SetParent(_animatorStage.transform, false);
        line.layer = GaragePreviewLighting.Layer;
        var renderer = line.AddComponent<LineRenderer>();
        renderer.useWorldSpace = false;
        renderer.positionCount = 2;
        renderer.SetPosition(0, a);
        renderer.SetPosition(1, b);
        renderer.sharedMaterial = _animatorGridMaterial;
        renderer.startWidth = renderer.endWidth = 0.003f;
        renderer.startColor = renderer.endColor = color;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// A shadowless directional light under the stage whose culling mask limits it to the preview
    /// layer, so it lights only objects moved onto that layer.
    /// </summary>
    private Light AnimatorPreviewLight(string name, float intensity)
    {
        var lightObject = new GameObject(name);
        lightObject.transform.SetParent(_animatorStage.transform, false);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = intensity;
        light.cullingMask = 1 << GaragePreviewLighting.Layer;
        light.shadows = LightShadows.None;
        return light;
    }

    /// <summary>
    /// Fills _animatorLayerObjects and _animatorRendererLayers as parallel lists, indexed together
    /// when layers are swapped and restored. Imported models take all child renderers and
    /// transforms. Actors take the proxy plus every equipment root that is not null.
    /// </summary>
    private void RefreshAnimatorPreviewRenderers()
    {
        _animatorRenderers.Clear();
        _animatorRendererLayers.Clear();
        _animatorLayerObjects.Clear();
        if (ImportedAnimatorOpen)
        {
            _animatorRenderers.AddRange(_importedAnimatorPlayer.GetComponentsInChildren<Renderer>(true));
            _animatorLayerObjects.AddRange(_importedAnimatorPlayer.GetComponentsInChildren<Transform>(true));
            foreach (var transform in _animatorLayerObjects) _animatorRendererLayers.Add(transform.gameObject.layer);
            return;
        }
        if (AnimatorVisual == null) return;
        _animatorRenderers.AddRange(AnimatorVisual.Actor.Proxy.GetComponentsInChildren<Renderer>(true));
        foreach (var visual in AnimatorVisual.AnimatorEquipment.Values)
            if (visual.Root != null)
                _animatorRenderers.AddRange(visual.Root.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !_animatorRenderers.Contains(r)));
        _animatorLayerObjects.AddRange(AnimatorVisual.Actor.Proxy.GetComponentsInChildren<Transform>(true));
        foreach (var visual in AnimatorVisual.AnimatorEquipment.Values)
            if (visual.Root != null) _animatorLayerObjects.AddRange(visual.Root.GetComponentsInChildren<Transform>(true));
        var seen = new HashSet<Transform>();
        // Keeps only the first occurrence of each transform. A duplicate would read the preview
        // layer already applied to it as its original and leave the object on that layer after the
        // restore.
        _animatorLayerObjects.RemoveAll(t => !seen.Add(t));
        foreach (var transform in _animatorLayerObjects) _animatorRendererLayers.Add(transform.gameObject.layer);
    }

    /// <summary>
    /// Camera controls only while the pointer is over the viewport and not over its tool overlay.
    /// Right drag orbits, middle drag pans and the wheel zooms. Resetting the stored pointer on
    /// button press makes the first delta zero, so there is no jump.
    /// </summary>
    private void UpdateAnimatorViewportInput()
    {
        if (!PointerOverRect(_animatorViewport, Input.mousePosition)) return;
        if (PointerOverRect(ImportedAnimatorOpen ? _importedAnimatorTools : _scaleAnimatorViewport?.Root, Input.mousePosition)) return;
        var mouse = (Vector2)Input.mousePosition;
        if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) _animatorCameraPointer = mouse;
        var delta = mouse - _animatorCameraPointer;
        if (Input.GetMouseButton(1))
        {
            _animatorYaw += delta.x * 0.35f;
            // Dragging up lowers pitch, clamped to -75..80 degrees so the orbit cannot flip over
            // the poles.
            _animatorPitch = Mathf.Clamp(_animatorPitch - delta.y * 0.25f, -75, 80);
        }
        if (Input.GetMouseButton(2))
            _animatorFocus += (-_animatorCamera.transform.right * delta.x - _animatorCamera.transform.up * delta.y)
                * (_animatorDistance * 0.001f);
        _animatorCameraPointer = mouse;
        // Zoom is exponential: one notch (y = 1) multiplies the distance by e^-0.1 ≈ 0.905. It is
        // clamped from 0.25 up to PoseCenter for imported models, or 30 otherwise.
        _animatorDistance = Mathf.Clamp(_animatorDistance * Mathf.Exp(-Input.mouseScrollDelta.y * 0.1f),
            0.25f, ImportedAnimatorOpen ? PoseCenter : 30);
    }

    /// <summary>
    /// Per-frame update. If the actor proxy is gone the animator closes. World mode with a ready
    /// replay world applies the replay frame, object timeline and attachments. Otherwise the base
    /// pose is restored and the draft pose applied.
    /// </summary>
    private void RenderActorAnimator()
    {
        if (ImportedAnimatorOpen) { RenderImportedAnimator(); return; }
        // Cleared first because the world-frame steps below can set it; the rig is then applied
        // here only if none of them did.
        _animatorRigAppliedInWorld = false;
        if (AnimatorVisual?.Actor?.Proxy == null) { CloseActorAnimator(false); return; }
        SyncAnimatorPoseSelection();
        PreparePoseSkinning(AnimatorVisual.Actor.Proxy);
        if (_animatorWorld && _replayWorldReady)
        {
            ApplyReplayWorldFrame();
            ApplyWorldObjectTimeline();
            ApplyActorAttachments();
        }
        else
        {
            RestoreActorPoseBase();
            ApplyAuthoredActorPose(AnimatorVisual.Actor, _poseDraft, _poseDraft, 0f);
        }
        // The clip time is the frame divided by the clip's Fps: frame 45 at 30 fps samples 1.5.
        if (!_animatorRigAppliedInWorld) ApplyAnimatorRig(AnimatorVisual, _animatorClip,
            _animatorFrame / _animatorClip.Fps, _animatorWeaponDraft);
        RenderAnimatorViewport();
        // Pose helpers are hidden during playback and while an overlay or confirmation dialog is
        // open.
        _poseHelperRoot.gameObject.SetActive(!_animatorPlaying && !SPTMVMUI.IsOverlayOpen && !WorkspaceConfirmationOpen);
        if (_poseHelperRoot.gameObject.activeSelf) DrawPoseViewport(AnimatorVisual.Actor, _animatorCamera);
        DrawAnimatorMotion();
    }

    /// <summary>
    /// Renders the preview into _animatorTexture. A switch between world and isolated mode counts
    /// as a camera cut and resets temporal history. The scene camera is disabled so it renders only
    /// when borrowed.
    /// </summary>
    private void RenderAnimatorViewport()
    {
        if (_animatorRenderedWorld != _animatorWorld)
        {
            SPTVFXPrismFxController.NotifyCameraCut();
            ResetPoseCameraHistory(_animatorSceneCamera);
            _animatorRenderedWorld = _animatorWorld;
        }
        if (_animatorSceneCamera != null) _animatorSceneCamera.enabled = false;
        // The texture size is the viewport size times the canvas scale, clamped to 128..2048: a
        // 700-unit-wide rect at scale 1.5 gives 1050 pixels.
        var width = Mathf.Clamp(Mathf.RoundToInt(_animatorViewport.rect.width * _canvas.scaleFactor), 128, 2048);
        var height = Mathf.Clamp(Mathf.RoundToInt(_animatorViewport.rect.height * _canvas.scaleFactor), 128, 2048);
        // The texture is recreated only when its size changes. The old one is released and
        // destroyed, and temporal history is reset because its resolution no longer matches.
        if (_animatorTexture == null || _animatorTexture.width != width || _animatorTexture.height != height)
        {
            ResetPoseCameraHistory(_animatorSceneCamera);
            if (_animatorTexture != null) { _animatorTexture.Release(); Destroy(_animatorTexture); }
            _animatorTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Animator viewport" };
            _animatorTexture.filterMode = FilterMode.Bilinear;
            _animatorTexture.Create();
            _animatorImage.texture = _animatorTexture;
            _animatorCamera.targetTexture = _animatorTexture;
        }
        _animatorCamera.aspect = (float)width / height;
        var rotation = Quaternion.Euler(_animatorPitch, _animatorYaw, 0);
        // Places the camera the orbit distance behind the focus, along its view direction.
        _animatorCamera.transform.SetPositionAndRotation(_animatorFocus - rotation * Vector3.forward * _animatorDistance, rotation);
        // World mode sees what the scene camera sees. Isolated mode sees only the preview layer
        // that holds the actor, grid and preview lights.
        _animatorCamera.cullingMask = _animatorWorld && _animatorSceneCamera != null
            ? _animatorSceneCamera.cullingMask
            : 1 << GaragePreviewLighting.Layer;
        _animatorCamera.clearFlags = _animatorWorld ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        _animatorCamera.backgroundColor = new Color(0.055f, 0.066f, 0.08f);
        // Global render settings are saved here so the finally block can restore them after
        // isolated rendering changes them.
        var previousAmbientMode = RenderSettings.ambientMode;
        var previousAmbientLight = RenderSettings.ambientLight;
        var previousFog = RenderSettings.fog;
        try
        {
            if (!_animatorWorld)
            {
                for (var i = 0; i < _animatorLayerObjects.Count; i++)
                    if (_animatorLayerObjects[i] != null)
                    {
                        // Each object's current layer is read again just before the swap, so layer
                        // changes made since the last refresh are what gets restored.
                        _animatorRendererLayers[i] = _animatorLayerObjects[i].gameObject.layer;
                        _animatorLayerObjects[i].gameObject.layer = GaragePreviewLighting.Layer;
                    }
                _animatorMutedLights.Clear();
                // Only lights that were enabled are muted and recorded, so lights that were
                // already off stay off after the restore.
                foreach (var light in _animatorWorldLights)
                    if (light != null && light.enabled)
                    {
                        _animatorMutedLights.Add(light);
                        light.enabled = false;
                    }
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.40f, 0.42f, 0.46f);
                _animatorStage.SetActive(true);
                // The key and fill lights turn with the camera, so lighting on the actor stays the
                // same from every orbit angle.
                _animatorKeyLight.transform.rotation = rotation * Quaternion.Euler(25, -35, 0);
                _animatorFillLight.transform.rotation = rotation * Quaternion.Euler(-15, 65, 0);
            }
            AnimatorVisual?.Actor?.Proxy?.GetComponent<SPTVFXImportedAnimationPlayer>()?.RefreshActorGeometry();
            if (_animatorWorld && _animatorSceneCamera != null)
            {
                RenderAnimatorWorldPreview();
            }
            else
            {
                _animatorCamera.Render();
                // The preview camera writes the whole texture, so the full UV rect is shown.
                _animatorImage.uvRect = new Rect(0, 0, 1, 1);
            }
        }
        finally
        {
            // Runs even if rendering throws, so the stage, layers, muted lights, fog and ambient
            // light never stay in their preview state.
            _animatorStage.SetActive(false);
            if (!_animatorWorld)
            {
                for (var i = 0; i < _animatorLayerObjects.Count; i++)
                    if (_animatorLayerObjects[i] != null)
                        _animatorLayerObjects[i].gameObject.layer = _animatorRendererLayers[i];
                foreach (var light in _animatorMutedLights)
                    if (light != null) light.enabled = true;
                RenderSettings.fog = previousFog;
                RenderSettings.ambientMode = previousAmbientMode;
                RenderSettings.ambientLight = previousAmbientLight;
            }
        }
    }

    /// <summary>
    /// Borrows the scene camera to render the world from the preview camera's viewpoint, saving
    /// every camera property it changes first. Resetting the projection and comparing it with the
    /// saved matrix tells whether the original was a custom projection. Only then is that matrix
    /// restored; otherwise the camera goes back to its automatic projection.
    /// </summary>
    private void RenderAnimatorWorldPreview()
    {
        var camera = _animatorSceneCamera;
        var originalTarget = camera.targetTexture;
        var originalPosition = camera.transform.position;
        var originalRotation = camera.transform.rotation;
        var originalRect = camera.rect;
        var originalAspect = camera.aspect;
        var originalFov = camera.fieldOfView;
        var originalNear = camera.nearClipPlane;
        var originalProjection = camera.projectionMatrix;
        var originalNonJittered = camera.nonJitteredProjectionMatrix;
        camera.ResetProjectionMatrix();
        var originalProjectionNativelyOverridden =
            camera.projectionMatrix != originalProjection;
        var originalCanvas = _canvas.enabled;
        var activeTarget = RenderTexture.active;
        try
        {
            // The canvas is off only for this render, and its earlier enabled state is restored in
            // finally.
            _canvas.enabled = false;
            _animatorWorldOutput.Target = _animatorTexture;
            _animatorWorldOutput.enabled = true;
            camera.transform.SetPositionAndRotation(_animatorCamera.transform.position, _animatorCamera.transform.rotation);
            var superSampling = camera.GetComponent<SSAA>();
            var virtualResolution = superSampling == null ? 1f : superSampling.GetCurrentSSRatio();
            // When the SSAA ratio is below 1, the camera renders into a screen-sized texture
            // through a reduced viewport rect: a ratio of 0.5 on 1920×1080 draws into the
            // lower-left 960×540. Otherwise it renders straight into the preview texture.
            if (virtualResolution < 1f)
            {
                if (_animatorWorldTexture == null || _animatorWorldTexture.width != Screen.width
                    || _animatorWorldTexture.height != Screen.height)
                {
                    if (_animatorWorldTexture != null) { _animatorWorldTexture.Release(); Destroy(_animatorWorldTexture); }
                    _animatorWorldTexture = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32)
                    {
                        name = "Animator world reconstruction"
                    };
                    _animatorWorldTexture.Create();
                    // A new reconstruction texture also resets temporal history, because earlier
                    // frames were rendered at another size.
                    ResetPoseCameraHistory(camera);
                }
                camera.targetTexture = _animatorWorldTexture;
                camera.rect = new Rect(0, 0, virtualResolution, virtualResolution);
            }
            else
            {
                camera.targetTexture = _animatorTexture;
                camera.rect = new Rect(0, 0, 1, 1);
            }
            camera.aspect = _animatorCamera.aspect;
            camera.fieldOfView = _animatorCamera.fieldOfView;
            camera.nearClipPlane = _animatorCamera.nearClipPlane;
            // The projection is rebuilt from the copied field of view, aspect and near plane, and
            // the non-jittered matrix is set to match it.
            camera.ResetProjectionMatrix();
            camera.nonJitteredProjectionMatrix = camera.projectionMatrix;
            RefreshPosePreviewHistory(camera);
            var cameraCulling = camera.GetComponent<PerfectCullingCamera>();
            // The occlusion culling component is pointed at the borrowed camera's new position
            // before it renders.
            if (cameraCulling != null && cameraCulling.enabled)
                cameraCulling.ObservePosition = camera.transform.position;
            camera.Render();
            // The output component decides which part of the preview texture is valid, so the
            // image's UV rect comes from it.
            _animatorImage.uvRect = _animatorWorldOutput.DisplayUv;
        }
        finally
        {
            // Restores the scene camera, canvas and active render texture in the reverse of how
            // they were changed, even if rendering failed.
            camera.targetTexture = originalTarget;
            camera.rect = originalRect;
            camera.aspect = originalAspect;
            camera.fieldOfView = originalFov;
            camera.nearClipPlane = originalNear;
            if (originalProjectionNativelyOverridden) camera.projectionMatrix = originalProjection;
            else camera.ResetProjectionMatrix();
            camera.nonJitteredProjectionMatrix = originalNonJittered;
            camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
            _animatorWorldOutput.enabled = false;
            _animatorWorldOutput.Target = null;
            _canvas.enabled = originalCanvas;
            RenderTexture.active = activeTarget;
        }
    }

    /// <summary>
    /// Tears down the preview. A last world render counts as a camera cut. The output component is
    /// disabled and destroyed, and the scene camera gets back its enabled state from Begin.
    /// Textures are released before being destroyed, and fields are cleared so a later Begin starts
    /// fresh.
    /// </summary>
    private void EndAnimatorPreview()
    {
        RestorePoseSkinning();
        if (_animatorRenderedWorld)
        {
            SPTVFXPrismFxController.NotifyCameraCut();
            ResetPoseCameraHistory(_animatorSceneCamera);
        }
        if (_animatorWorldOutput != null)
        {
            _animatorWorldOutput.enabled = false;
            _animatorWorldOutput.Target = null;
            Destroy(_animatorWorldOutput);
            _animatorWorldOutput = null;
        }
        if (_animatorSceneCamera != null) _animatorSceneCamera.enabled = _animatorSceneCameraEnabled;
        if (_animatorImage != null)
        {
            _animatorImage.texture = null;
            _animatorImage.uvRect = new Rect(0, 0, 1, 1);
        }
        if (_animatorCamera != null) Destroy(_animatorCamera.gameObject);
        if (_animatorStage != null) Destroy(_animatorStage);
        if (_animatorGridMaterial != null) Destroy(_animatorGridMaterial);
        if (_animatorTexture != null) { _animatorTexture.Release(); Destroy(_animatorTexture); }
        if (_animatorWorldTexture != null) { _animatorWorldTexture.Release(); Destroy(_animatorWorldTexture); _animatorWorldTexture = null; }
        _animatorCamera = null;
        _animatorTexture = null;
        _animatorStage = null;
        _animatorGridMaterial = null;
        _animatorRenderers.Clear();
        _animatorWorldLights = Array.Empty<Light>();
    }
}
