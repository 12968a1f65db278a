/*
 * Shows a photo or video on a renderer, keeps the video in step with the editor timeline playhead,
 * and can drive a spot light tinted by the picture's average colour. Apply validates and
 * serializes the data, skips unchanged data, only moves the quad when just an overlay pose
 * changed, and otherwise clears and rebuilds by swapping one material slot for an unlit material.
 * LoadSource decodes images at once but resolves videos asynchronously; Update polls that task,
 * starts a VideoPlayer and calls Sync every frame to seek, play, pause and mute. LateUpdate
 * shrinks the shown texture to 16×16 and averages it into the light colour. The static Active set
 * lets PrepareExportFrame wait until every screen shows its requested frame before export, and
 * Clear restores the renderer's materials and property block.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

namespace QUADENIA.MELVERIO {
    internal sealed class ScreenMediaRuntime : MonoBehaviour {
        /// <summary>
        /// Screens with applied data: Apply adds, Clear removes, and PrepareExportFrame walks a
        /// filtered snapshot, skipping destroyed or inactive entries.
        /// </summary>
        static readonly HashSet<ScreenMediaRuntime> Active = new HashSet<ScreenMediaRuntime>();
        Light _glow;
        RenderTexture _glowSample;
        Texture2D _glowRead;
        /// <summary>
        /// True while an async readback is outstanding; LateUpdate issues no new sample until it
        /// clears.
        /// </summary>
        bool _glowPending;
        /// <summary>
        /// Bumped by ResetPendingGlowSample and ClearGlow so a callback from an older request sees
        /// a mismatch and frees its own target instead of writing a stale colour.
        /// </summary>
        int _glowGeneration;
        /// <summary>
        /// -2 means nothing sampled yet. It differs from the -1 that _displayedFrame keeps for
        /// photos, so a photo is sampled exactly once: -2 becomes -1 and then matches.
        /// </summary>
        long _glowFrame = -2;
        Color _glowColor = Color.black;
        /// <summary>
        /// Throttle time: at most twelve samples per unscaled second.
        /// </summary>
        float _nextGlowSample;
        /// <summary>
        /// Both are in the screen's local space so ApplyGlow can follow the screen as it moves.
        /// </summary>
        Vector3 _glowCenter, _glowNormal;
        /// <summary>
        /// An overlay keeps the zero centre and back normal, which are the quad primitive's own
        /// centre and the side its visible face points to. For a slot, ScreenSurfaceFrame supplies
        /// the frame; if it returns false, the bounds centre is used with the back normal.
        /// </summary>
        void InitializeGlow() {
            if(!_data.Glow) return;
            _glowCenter = Vector3.zero; _glowNormal = Vector3.back;
            if(!_data.Overlay && !SPTVFXWorldEditorController.ScreenSurfaceFrame(_screen, _data.Material, out _glowCenter, out _glowNormal))
                _glowCenter = _screen.transform.InverseTransformPoint(_screen.bounds.center);
            var lightObject = new GameObject("Screen glow");
            // The marker lets RemoveClonedHelpers strip this generated child from copies of the
            // object.
            lightObject.AddComponent<ScreenMediaHelper>();
            lightObject.transform.SetParent(transform, false);
            _glow = lightObject.AddComponent<Light>();
            _glow.type = LightType.Spot; _glow.spotAngle = 140; _glow.innerSpotAngle = 85;
            _glow.renderMode = LightRenderMode.ForcePixel; _glow.shadows = LightShadows.Soft;
            _glow.shadowCustomResolution = 256; _glow.shadowNearPlane = .02f;
            _glow.enabled = false;
            // Blitting the full texture into 16×16 leaves 256 pixels to average on the CPU.
            _glowSample = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "Screen glow sample" };
            _glowSample.Create();
        }
        /// <summary>
        /// ApplyGlow runs first every frame so the light follows the screen even when no new sample
        /// is taken.
        /// </summary>
        void LateUpdate() {
            if(_glow == null) return;
            ApplyGlow();
            if(_failed || _material?.mainTexture == null || _glowPending ||
                Time.unscaledTime < _nextGlowSample) return;
            // For video, sampling waits for a decoded frame and no seek, so the colour matches the
            // picture on screen.
            if(_video != null && (!_video.isPrepared || _displayedFrame < 0 || _seeking)) return;
            // Each displayed frame is sampled at most once.
            if(_glowFrame == _displayedFrame) return;
            _glowFrame = _displayedFrame; _nextGlowSample = Time.unscaledTime + 1f / 12f;
            Graphics.Blit(_material.mainTexture, _glowSample);
            if(!SystemInfo.supportsAsyncGPUReadback) { ReadGlowSynchronously(); return; }
            // The generation and target are captured so the callback can tell if
            // ResetPendingGlowSample replaced _glowSample meanwhile. The old target is then
            // released here, because ClearGlow skips releasing while a request is pending.
            int generation = _glowGeneration; var target = _glowSample; _glowPending = true;
            UnityEngine.Rendering.AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, request => {
                if(this == null || generation != _glowGeneration) { target.Release(); Destroy(target); return; }
                _glowPending = false;
                // Resetting _glowFrame makes the next LateUpdate retry the same frame.
                if(request.hasError) { _glowFrame = -2; return; }
                var colors = request.GetData<Color32>(); Color sum = Color.black;
                // In gamma projects each pixel is converted to linear so the average is taken in
                // linear space; ApplyGlow converts back with .gamma.
                foreach(Color32 pixel in colors) { Color value = pixel; sum += QualitySettings.activeColorSpace == ColorSpace.Gamma ? value.linear : value; }
                // Max(1, …) keeps empty readback data from dividing by zero.
                _glowColor = sum / Mathf.Max(1, colors.Length);
                ApplyGlow();
            });
        }
        /// <summary>
        /// Used when async readback is unsupported and for export. ReadPixels reads
        /// RenderTexture.active, so it is set temporarily and restored in finally.
        /// </summary>
        void ReadGlowSynchronously() {
            if(_glowRead == null) _glowRead = new Texture2D(16, 16, TextureFormat.RGBA32, false, true);
            RenderTexture previous = RenderTexture.active;
            try {
                RenderTexture.active = _glowSample;
                _glowRead.ReadPixels(new Rect(0, 0, 16, 16), 0, 0); _glowRead.Apply(false);
                Color32[] colors = _glowRead.GetPixels32(); Color sum = Color.black;
                foreach(Color32 pixel in colors) { Color value = pixel; sum += QualitySettings.activeColorSpace == ColorSpace.Gamma ? value.linear : value; }
                _glowColor = sum / colors.Length; ApplyGlow();
            } finally { RenderTexture.active = previous; }
        }
        void ApplyGlow() {
            if(_glow == null || _data == null || _screen == null) return; Vector3 normal;
            // The inverse-transpose keeps the normal perpendicular to the surface under
            // non-uniform scale.
            normal = _screen.transform.localToWorldMatrix.inverse.transpose.MultiplyVector(_glowNormal).normalized;
            if(_data.GlowReverse) normal = -normal;
            // Light sits 4 cm in front of the surface so it does not start inside the screen mesh.
            _glow.transform.position = _screen.transform.TransformPoint(_glowCenter) + normal * .04f;
            // When the normal is nearly vertical (|dot| > 0.99), forward is used as the up hint,
            // because an up parallel to the look direction is degenerate.
            _glow.transform.rotation = Quaternion.LookRotation(normal, Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > .99f ? Vector3.forward : Vector3.up);
            // Colour is normalised by the brightest channel and intensity carries the brightness.
            // For example (0.2, 0.1, 0.05) gives colour (1, 0.5, 0.25).gamma and intensity
            // GlowStrength × 0.2.
            float brightness = Mathf.Max(_glowColor.r, Mathf.Max(_glowColor.g, _glowColor.b));
            // Near-black frames become exactly zero so the light switches off.
            if(brightness <= .0005f) brightness = 0;
            _glow.color = brightness > .0001f ? (_glowColor / brightness).gamma : Color.black;
            _glow.intensity = _data.GlowStrength * brightness; _glow.range = _data.GlowRange;
            _glow.enabled = isActiveAndEnabled && !_failed && _screen.enabled &&
                _screen.gameObject.activeInHierarchy && _glow.intensity > .0001f;
        }
        /// <summary>
        /// Discards any in-flight request and samples the current texture synchronously, so an
        /// exported frame carries its own glow. Setting _glowFrame stops LateUpdate resampling that
        /// frame.
        /// </summary>
        void SampleGlowForExport() {
            if(_glow == null || _failed || _material?.mainTexture == null) return;
            ResetPendingGlowSample(); Graphics.Blit(_material.mainTexture, _glowSample);
            ReadGlowSynchronously(); _glowFrame = _displayedFrame;
        }
        void ResetPendingGlowSample() {
            // The old target still belongs to the pending callback, which frees it on the
            // generation mismatch, so a fresh one is allocated.
            if(!_glowPending) return; _glowGeneration++; _glowPending = false;
            _glowSample = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear); _glowSample.Create();
        }
        void OnDisable() { if(_glow != null) _glow.enabled = false; }
        /// <summary>
        /// While a request is pending the sample texture is left for its callback to free, since
        /// the generation bump makes that callback release it.
        /// </summary>
        void ClearGlow() {
            _glowGeneration++;
            if(_glow != null) { _glow.enabled = false; Destroy(_glow.gameObject); }
            if(_glowSample != null && !_glowPending) { _glowSample.Release(); Destroy(_glowSample); }
            if(_glowRead != null) Destroy(_glowRead);
            _glow = null; _glowSample = null; _glowRead = null; _glowPending = false;
            _glowFrame = -2; _nextGlowSample = 0; _glowColor = Color.black;
        }
        /// <summary>
        /// Set by PrepareExportFrame when a screen cannot show its frame; cleared at the start of
        /// each preparation.
        /// </summary>
        internal static string ExportError { get; private set; }
        /// <summary>
        /// _signature is the JSON of the last applied data and is used to skip repeated Apply
        /// calls. _loadedSource is the source now loaded, which Sync compares with the playhead's
        /// source.
        /// </summary>
        GameObject _quad; string _signature, _loadedSource; ScreenMediaData _data; bool _seeking, _failed; float _seekStarted;
        /// <summary>
        /// _original and _originalBlock hold the renderer's materials and the replaced slot's
        /// property block from before replacement, for restoring in Clear.
        /// </summary>
        Renderer _screen; Material[] _original; Material _material; MaterialPropertyBlock _originalBlock;
        CancellationTokenSource _resolveCancellation;
        /// <summary>
        /// _resolved is the pending source-resolve task polled by Update; _seekTarget is the time
        /// of the last seek, checked by frameReady.
        /// </summary>
        Task<string> _resolved; Texture2D _photo; RenderTexture _texture; VideoPlayer _video; AudioSource _audio; double _seekTarget;
        /// <summary>
        /// -1 means no frame has been decoded since the source was loaded.
        /// </summary>
        long _displayedFrame = -1; double _displayedTime = -1;
        ScreenMediaSyncClock _syncClock = new ScreenMediaSyncClock();
        internal string Status { get; private set; }
        internal bool Failed { get { return _failed; } }
        /// <summary>
        /// Searches this renderer and its ancestors, including inactive ones, for a screen driving
        /// it and returns its pre-replacement materials; otherwise it returns the current shared
        /// materials.
        /// </summary>
        internal static Material[] OriginalMaterials(Renderer renderer) {
            foreach(ScreenMediaRuntime screen in renderer.GetComponentsInParent<ScreenMediaRuntime>(true))
                if(screen._screen == renderer && screen._original != null) return screen._original;
            return renderer.sharedMaterials;
        }
        /// <summary>
        /// Returns the saved block only for the slot that was replaced. Any other slot gets a fresh
        /// copy of the renderer's current block.
        /// </summary>
        internal static MaterialPropertyBlock OriginalPropertyBlock(Renderer renderer, int slot) {
            foreach(ScreenMediaRuntime screen in renderer.GetComponentsInParent<ScreenMediaRuntime>(true))
                if(screen._screen == renderer && screen._originalBlock != null &&
                    slot == (screen._data.Overlay ? 0 : screen._data.Material))
                    return screen._originalBlock;
            var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block, slot); return block;
        }
        internal static void RemoveClonedHelpers(GameObject clone) {
            foreach(ScreenMediaHelper helper in clone.GetComponentsInChildren<ScreenMediaHelper>(true)) {
                // Deactivated first so the helper stops at once, then destroyed immediately.
                Component component = helper; component.gameObject.SetActive(false);
                UnityEngine.Object.DestroyImmediate(component.gameObject);
            }
        }
        /// <summary>
        /// Moves only an overlay quad without reloading media. It rejects non-finite values,
        /// non-positive scale and invalid rotation, returning false so the caller can rebuild
        /// instead.
        /// </summary>
        internal bool UpdateLayout(ScreenMediaData data) {
            if(_quad == null || _data == null || data == null || !data.Overlay || !_data.Overlay) return false;
            if(!SPTVFXDemoController.FinitePoseVector(data.Position) || !SPTVFXDemoController.FinitePoseVector(data.Scale) ||
                data.Scale.X <= 0 || data.Scale.Y <= 0 || data.Scale.Z <= 0 || !DriveModelBasis.Valid(data.Rotation)) return false;
            _quad.transform.localPosition = data.Position;
            _quad.transform.localRotation = data.Rotation;
            _quad.transform.localScale = data.Scale;
            _data.Position = data.Position; _data.Rotation = data.Rotation; _data.Scale = data.Scale;
            // Refreshing the signature makes a later identical Apply a no-op.
            _signature = JsonConvert.SerializeObject(_data);
            return true;
        }
        internal void Apply(ScreenMediaData data) {
            // A validation failure marks the screen failed but returns before Clear, so the
            // current media stays in place.
            try { data?.Validate(); }
            catch(Exception exception) { _failed = true; Status = exception.Message; SPTVFXDemoController.ShowEditorNotification("TV screen: " + exception.Message, true); return; }
            string signature = JsonConvert.SerializeObject(data);
            if(signature == _signature) return;
            // Overlay to overlay: copy the current data with the new pose. If that serializes to
            // the new signature, only the pose changed and the quad is just moved.
            if(_data != null && data != null && _data.Overlay && data.Overlay) {
                var prospective = _data.Copy(); prospective.Position = data.Position; prospective.Rotation = data.Rotation; prospective.Scale = data.Scale;
                if(JsonConvert.SerializeObject(prospective) == signature && UpdateLayout(data)) return;
            }
            // The signature is recorded before loading, so repeating the same failing data is
            // skipped rather than retried. Null data just clears and leaves the screen out of
            // Active.
            Clear(); _signature = signature; _data = data?.Copy(); if(data == null) return; Active.Add(this);
            try {
                _data.Source = MediaSource.Normalize(data.Source);
                // From here on, data refers to the private copy with the normalized source.
                data = _data;
                foreach(ScreenMediaKey key in data.Keys) key.Source = MediaSource.Normalize(key.Source);
                if(data.Overlay) {
                _quad = GameObject.CreatePrimitive(PrimitiveType.Quad); _quad.name = "Screen surface";
                _quad.AddComponent<ScreenMediaHelper>(); _quad.transform.SetParent(transform, false);
                // The generated quad gets no collider.
                UnityEngine.Object.Destroy(_quad.GetComponent<Collider>());
                _quad.transform.localPosition = data.Position; _quad.transform.localRotation = data.Rotation; _quad.transform.localScale = data.Scale;
                _screen = _quad.GetComponent<Renderer>();
                } else {
                    // RendererPath is a slash-separated list of child indices; the chosen slot
                    // index must exist on that renderer.
                    Transform screenTransform = Resolve(transform, data.RendererPath);
                    _screen = screenTransform?.GetComponent<Renderer>();
                    if(_screen == null || data.Material >= _screen.sharedMaterials.Length) throw new InvalidDataException("Choose the TV's screen surface.");
                }
                // _original is captured before replacement; InitializeGlow needs _screen set.
                _original = _screen.sharedMaterials; InitializeGlow();
                _originalBlock = new MaterialPropertyBlock();
                _screen.GetPropertyBlock(_originalBlock, data.Overlay ? 0 : data.Material);
                // The slot's block is saved and then emptied, so leftover overrides cannot mask
                // the new material.
                var cleanup = new MaterialPropertyBlock(); _screen.SetPropertyBlock(cleanup, data.Overlay ? 0 : data.Material);
                _material = new Material(Shader.Find("Unlit/Texture")) { name = "SPTVFX screen media" };
                _material.mainTextureScale = new Vector2(data.Flip ? -1 : 1, 1); _material.mainTextureOffset = new Vector2(data.Flip ? 1 : 0, 0);
                // A cloned array is assigned, so _original stays intact for restoring.
                Material[] materials = (Material[])_original.Clone();
                materials[data.Overlay ? 0 : data.Material] = _material;
                _screen.sharedMaterials = materials;
                // Loads whichever keyed source is active at the current playhead.
                LoadSource(MediaSource.Normalize(data.Sample(SPTVFXDemoController.CurrentPlayhead).Source));
            } catch(Exception exception) { _failed = true; Status = exception.Message; SPTVFXDemoController.ShowEditorNotification("TV screen: " + exception.Message, true); }
        }
        void LoadSource(string source) {
            ClearSource(); _loadedSource = source;
            if(ScreenMediaData.IsImage(source)) {
                // The 64 MB file cap is checked before any bytes are read.
                if(!File.Exists(source) || new FileInfo(source).Length > 67108864) throw new InvalidDataException("Photo is missing or exceeds 64 MB.");
                _photo = new Texture2D(2, 2, TextureFormat.RGBA32, true) { filterMode = FilterMode.Trilinear, anisoLevel = 16, wrapMode = TextureWrapMode.Clamp };
                // LoadImage replaces the 2×2 placeholder size; each side must stay within
                // min(8192, GPU limit).
                if(!_photo.LoadImage(File.ReadAllBytes(source)) || _photo.width > Math.Min(8192, SystemInfo.maxTextureSize) || _photo.height > Math.Min(8192, SystemInfo.maxTextureSize))
                    throw new InvalidDataException("Photo must be PNG/JPEG up to the GPU limit (maximum 8192 pixels).");
                SetScreenTexture(_photo); Status = "Photo ready";
            } else {
                // ClearSource cancels this token to abandon a resolve that is still running.
                _resolveCancellation = new CancellationTokenSource();
                _resolved = MediaSource.Resolve(source, _resolveCancellation.Token);
                Status = MediaSource.IsYouTube(source)
                    ? "Preparing YouTube video for timeline playback…"
                    : "Opening local video…";
            }
        }
        /// <summary>
        /// The texture is set on both the material and the slot's property block, since a block's
        /// _MainTex and _MainTex_ST override the material. For Flip, scale -1 with offset 1 mirrors
        /// the image horizontally.
        /// </summary>
        void SetScreenTexture(Texture texture) {
            _material.mainTexture = texture;
            var properties = new MaterialPropertyBlock();
            properties.SetTexture("_MainTex", texture);
            properties.SetVector("_MainTex_ST", new Vector4(_data.Flip ? -1 : 1, 1, _data.Flip ? 1 : 0, 0));
            _screen.SetPropertyBlock(properties, _data.Overlay ? 0 : _data.Material);
        }
        void StartVideo(string url) {
            ScreenMediaData document = _data;
            var helper = new GameObject("Screen video player"); helper.AddComponent<ScreenMediaHelper>();
            helper.transform.SetParent(transform, false);
            // APIOnly until prepared, when the real size is known and a matching RenderTexture is
            // attached.
            _video = helper.AddComponent<VideoPlayer>(); _video.playOnAwake = false;
            _video.source = VideoSource.Url; _video.url = url;
            _video.renderMode = VideoRenderMode.APIOnly; _video.aspectRatio = VideoAspectRatio.NoScaling;
            _video.audioOutputMode = VideoAudioOutputMode.AudioSource;
            _video.timeUpdateMode = VideoTimeUpdateMode.UnscaledGameTime;
            _audio = helper.AddComponent<AudioSource>(); _audio.playOnAwake = false;
            _audio.spatialBlend = 1; _audio.minDistance = 1; _audio.maxDistance = 25;
            _audio.volume = Mathf.Clamp01(document.Volume); _audio.dopplerLevel = 0; _audio.ignoreListenerPause = true;
            // 3D audio starts muted; Sync unmutes it only while playing and not seeking.
            _audio.priority = 32; _audio.mute = true; _video.controlledAudioTrackCount = 1; _video.SetTargetAudioSource(0, _audio);
            _video.isLooping = document.Loop; _video.sendFrameReadyEvents = true;
            // A seek ends when a decoded frame lies within just over half a frame of the target,
            // about 0.017 s at 30 fps, with loop wrap handled by Error. If the timeline is paused
            // the player then pauses on that exact frame.
            _video.frameReady += (p, frame) => { if(p != _video) return; _displayedFrame = frame; _displayedTime = p.time; if(_seeking && Math.Abs(ScreenMediaSyncClock.Error(_seekTarget, _displayedTime, p.length, _data.Loop)) <= .51 / Math.Max(1, p.frameRate)) { _seeking = false; if(!TimelinePlaying) p.Pause(); } };
            // While paused, a seek is ended only by frameReady confirming the frame, not by seek
            // completion.
            _video.seekCompleted += p => { if(p == _video && TimelinePlaying) _seeking = false; };
            _video.errorReceived += (p, error) => { if(p == _video) { _failed = true; _seeking = false; Status = error; SPTVFXDemoController.ShowEditorNotification("TV video: " + error, true); } };
            // Every handler checks p == _video so events from a player replaced by ClearSource are
            // ignored.
            _video.prepareCompleted += p => {
                if(p != _video) return;
                try {
                    int maxTexture = Math.Min(8192, SystemInfo.maxTextureSize);
                    if(p.width < 1 || p.height < 1 || p.width > maxTexture || p.height > maxTexture)
                        throw new InvalidDataException("Video resolution exceeds this GPU's media limit (" + maxTexture + " pixels).");
                    // Mipmaps with trilinear and anisotropic filtering keep the picture steady at
                    // steep viewing angles.
                    _texture = new RenderTexture((int)p.width, (int)p.height, 0, RenderTextureFormat.ARGB32) {
                        useMipMap = true, autoGenerateMips = true, filterMode = FilterMode.Trilinear,
                        anisoLevel = 16, wrapMode = TextureWrapMode.Clamp };
                    if(!_texture.Create()) throw new InvalidDataException("Could not allocate the full-resolution video texture.");
                    p.targetTexture = _texture; p.renderMode = VideoRenderMode.RenderTexture; SetScreenTexture(_texture);
                    if(p.audioTrackCount > 0) p.EnableAudioTrack(0, true);
                    // The forced Sync seeks straight to the timeline position.
                    Status = "Video ready · " + p.width + " × " + p.height; Sync(true);
                } catch(Exception exception) { _failed = true; Status = exception.Message; SPTVFXDemoController.ShowEditorNotification("TV video: " + exception.Message, true); }
            };
            _video.Prepare(); Status = "Preparing video…";
        }


        /// <summary>
        /// "0/2" gives child 2 of child 0. A null or empty path returns root; any non-number or
        /// out-of-range index returns null.
        /// </summary>
        internal static Transform Resolve(Transform root, string path) {
            foreach(string part in (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                if(!int.TryParse(part, out int child) || child < 0 || child >= root.childCount) return null;
                root = root.GetChild(child);
            } return root;
        }
        void Update() {
            if(_resolved != null && _resolved.IsCompleted) {
                Task<string> task = _resolved; _resolved = null;
                // GetResult rethrows a failed or cancelled resolve, which marks the screen failed.
                try { StartVideo(task.GetAwaiter().GetResult()); }
                catch(Exception exception) { _failed = true; Status = exception.Message; SPTVFXDemoController.ShowEditorNotification("TV screen: " + exception.Message, true); }
            }
            Sync(false);
        }
        /// <summary>
        /// Needs _video. With loop, length 10 and position 23, the result is 3. Without loop at 30
        /// fps, position 12 clamps to 10 − 1/30 ≈ 9.967, the last frame's start.
        /// </summary>
        double DesiredTime() {
            double time = _data.Sample(SPTVFXDemoController.CurrentPlayhead).Position;
            if(_video.length > 0) time = _data.Loop ? time % _video.length : Math.Min(time, Math.Max(0, _video.length - 1 / Math.Max(1, _video.frameRate)));
            return time;
        }
        /// <summary>
        /// False during export so frames are seeked one by one. A non-looping video also stops once
        /// the playhead passes its last frame.
        /// </summary>
        bool TimelinePlaying {
            get {
                return SPTVFXDemoController.IsPlaying && !SPTVFXDemoController.MediaExporting &&
                    _data.Sample(SPTVFXDemoController.CurrentPlayhead).Playing &&
                    (_data.Loop || _video == null || _video.length <= 0 ||
                     _data.Sample(SPTVFXDemoController.CurrentPlayhead).Position < _video.length - 1 / Math.Max(1, _video.frameRate));
            }
        }
        /// <summary>
        /// A photo is ready once no resolve is pending; a video also needs a decoded frame within
        /// tolerance of DesiredTime.
        /// </summary>
        bool FrameReady { get { return _resolved == null && !_seeking && (_video == null || _video.isPrepared && _displayedFrame >= 0 &&
            Math.Abs(_displayedTime - DesiredTime()) <= .51 / Math.Max(1, _video.frameRate)); } }

        /// <summary>
        /// Reloads first if the keyed source at the playhead changed, then keeps the player's time,
        /// speed and play state in line with the timeline.
        /// </summary>
        void Sync(bool force) {
            if(_data != null) {
                string source = _data.Sample(SPTVFXDemoController.CurrentPlayhead).Source;
                if(source != _loadedSource) {
                    try { LoadSource(source); }
                    catch(Exception exception) { _failed = true; Status = exception.Message; SPTVFXDemoController.ShowEditorNotification("TV media: " + exception.Message, true); }
                }
            }
            if(_video == null || !_video.isPrepared || _data == null || _failed) return;
            // Speed is clamped to 0.05–4 while playing and reset to 1 when paused.
            double remote = DesiredTime(); bool playing = TimelinePlaying; float speed = playing ? Mathf.Clamp(SPTVFXDemoController.MediaPlaybackSpeed, .05f, 4) : 1;
            if(_video.canSetPlaybackSpeed && Mathf.Abs(_video.playbackSpeed - speed) > .0001f) {
                bool wasPlaying = _video.isPlaying;
                if(wasPlaying) _video.Pause();
                _video.playbackSpeed = speed;
                // The pause caused by a speed change forces a resync when playback should
                // continue.
                force |= wasPlaying && playing;
            }
            // Frames may be dropped only while playing, so paused and seeking states show exact
            // frames.
            if(_video.canSetSkipOnDrop && _video.skipOnDrop != playing) _video.skipOnDrop = playing;
            // A seek that never confirms is abandoned after 3 seconds instead of blocking
            // playback.
            if(_seeking && Time.realtimeSinceStartup - _seekStarted > 3) _seeking = false;
            ScreenMediaSample state = _data.Sample(SPTVFXDemoController.CurrentPlayhead);
            double error = ScreenMediaSyncClock.Error(remote, _displayedTime, _video.length, _data.Loop);
            if(_syncClock.NeedsSeek(Time.realtimeSinceStartupAsDouble, state.Position, error, playing,
                    speed, state.Segment, .51 / Math.Max(1, _video.frameRate), _seeking, force)) {
                // The start time and target are recorded for the timeout and for frameReady's
                // check.
                _seeking = true; _seekStarted = Time.realtimeSinceStartup; _seekTarget = remote; _video.time = remote;
            }
            if(_audio != null) _audio.mute = !playing || _seeking;
            if((playing || _seeking) && !_video.isPlaying) _video.Play();
            else if(!playing && !_seeking && _video.isPlaying) _video.Pause();
        }

        /// <summary>
        /// Coroutine that syncs each active screen and waits up to 15 s, or 300 s if a resolve is
        /// still pending after the first Sync. The first failure sets ExportError and stops.
        /// </summary>
        internal static IEnumerator PrepareExportFrame() {
            ExportError = null;
            foreach(ScreenMediaRuntime screen in Active.Where(s => s != null && s.isActiveAndEnabled).ToArray()) {
                screen.Sync(false);
                float deadline = Time.realtimeSinceStartup + (screen._resolved != null ? 300 : 15);
                while(screen != null && !screen._failed && !screen.FrameReady && Time.realtimeSinceStartup < deadline) { screen.Sync(false); yield return null; }
                if(screen != null && (screen._failed || !screen.FrameReady)) {
                    ExportError = "TV media could not prepare its frame: " + screen.Status +
                        " (requested " + (screen._video == null ? 0 : screen.DesiredTime()).ToString("0.000") +
                        ", decoded frame " + screen._displayedFrame + ")";
                    yield break;
                }
            }
            // Waits until frameCount passes readyFrame + 1 so the decoded textures are rendered
            // before the glow is sampled.
            int readyFrame = Time.frameCount; while(Time.frameCount <= readyFrame + 1) yield return null;
            foreach (ScreenMediaRuntime active in Active.Where(s => s != null && s.isActiveAndEnabled).ToArray())
                active.SampleGlowForExport();
        }
        /// <summary>
        /// Order matters: the materials and block are restored using _data's slot before _data is
        /// cleared.
        /// </summary>
        internal void Clear() {
            ClearGlow(); Active.Remove(this); ClearSource();
            if(_screen != null && _original != null) {
                _screen.sharedMaterials = _original;
                if(_originalBlock != null) _screen.SetPropertyBlock(_originalBlock, _data.Overlay ? 0 : _data.Material);
            }
            _originalBlock = null;
            // The quad is deactivated because Destroy only takes effect at the end of the frame.
            if (_material != null) Destroy(_material); if (_quad != null) { _quad.SetActive(false); Destroy(_quad); }
            _screen = null; _original = null; _video = null; _texture = null; _photo = null; _material = null; _quad = null; _data = null; _signature = null;
        }
        /// <summary>
        /// Resets the failed state so a new source gets a fresh attempt, shows black meanwhile, and
        /// resets the sync clock and glow.
        /// </summary>
        void ClearSource() {
            ResetPendingGlowSample();
            _resolveCancellation?.Cancel(); _resolveCancellation?.Dispose(); _resolveCancellation = null;
            _resolved = null;
            if(_material != null) _material.mainTexture = Texture2D.blackTexture;
            if(_screen != null && _material != null) SetScreenTexture(Texture2D.blackTexture);
            if(_video != null) {
                _video.Stop();
                _video.gameObject.SetActive(false);
                Destroy(_video.gameObject);
            }
            if(_texture != null) { _texture.Release(); Destroy(_texture); }
            if(_photo != null) Destroy(_photo);
            _video = null; _audio = null; _texture = null; _photo = null; _loadedSource = null;
            _seeking = false; _failed = false; _displayedFrame = -1; _displayedTime = -1; _syncClock = new ScreenMediaSyncClock();
            _glowFrame = -2; _glowColor = Color.black; _nextGlowSample = 0; ApplyGlow();
        }
        /// <summary>
        /// Destroying the component restores the renderer's original materials.
        /// </summary>
        void OnDestroy() { Clear(); }
    }
}
