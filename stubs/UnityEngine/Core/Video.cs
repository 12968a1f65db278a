// Stands in for the Unity engine's UnityEngine.Video (VideoPlayer and its enums): the player keeps its settings; it has no decoder
// here, so preparing a video reports an error through errorReceived on the next frame, as the engine does for a file it cannot
// play.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoTimeUpdateMode { DSPTime, GameTime, UnscaledGameTime }

    public sealed class VideoClip : Object
    {
        public double length { get; internal set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler seekCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        private bool m_Playing;
        private bool m_Paused;

        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoClip clip { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public double time { get; set; }
        public long frame { get; set; } = -1;
        public bool isPrepared { get; private set; }
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public bool canSetPlaybackSpeed => true;
        public bool canSetSkipOnDrop => true;
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which gives the duration of the prepared video;
        /// width, height, frameRate and frameCount are likewise fixed at 0.
        /// </summary>
        public double length => 0d;
        public float frameRate => 0f;
        public ulong frameCount => 0;
        public uint width => 0;
        public uint height => 0;
        public ushort audioTrackCount => 0;
        public ushort controlledAudioTrackCount { get; set; }

        private AudioSource m_Target;
        /// <summary>
        /// Ignores trackIndex and keeps one source, unlike Unity, which sets the target AudioSource
        /// per audio track.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => m_Target = source;
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        /// <summary>
        /// Never sets isPrepared or raises prepareCompleted, unlike Unity when it prepares a source
        /// it can play.
        /// </summary>
        public void Prepare()
        {
            string what = source == VideoSource.Url ? url : clip != null ? clip.name : "(none)";
            StandIn.Engine.AtNextFrame(() => errorReceived?.Invoke(this, "VideoPlayer cannot play " + what + ": no video decoder in the stand-in."));
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            m_Playing = true;
            m_Paused = false;
        }

        public void Pause() => m_Paused = true;
        public void Stop() { m_Playing = false; m_Paused = false; time = 0d; isPrepared = false; }
    }
}
