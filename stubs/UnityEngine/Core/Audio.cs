// Stands in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, AudioSettings, AudioRenderer, AudioRolloffMode,
// AudioSpeakerMode and UnityEngine.Audio's AudioMixer and AudioMixerGroup): clips hold their samples, sources and mixers the
// settings made on them; no sound is played, and the audio capture renders silence at the output rate.
using System;
using Unity.Collections;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Sources track only playing, paused and the sample position, which Play and Stop reset to
    /// zero; enabling one with playOnAwake and a clip starts it. AudioRenderer gives one capture
    /// frame of samples per call, for example 1/60 s at 48000 Hz is 800, and fills the buffer with
    /// zeros.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = Array.Empty<float>();

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_Data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool m_Playing;
        private bool m_Paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public int timeSamples { get; set; }
        public float time
        {
            get => clip != null && clip.frequency > 0 ? (float)timeSamples / clip.frequency : 0f;
            set => timeSamples = clip != null ? (int)(value * clip.frequency) : 0;
        }
        public bool isPlaying => m_Playing && !m_Paused && isActiveAndEnabled;

        internal override void OnEnabled()
        {
            if (playOnAwake && clip != null && !m_Playing) Play();
        }

        public void Play()
        {
            m_Playing = true;
            m_Paused = false;
            timeSamples = 0;
        }
        /// <summary>
        /// The delay is ignored and the clip starts at once, unlike Unity.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Stop() { m_Playing = false; m_Paused = false; timeSamples = 0; }
        public void Pause() => m_Paused = true;
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        private static readonly DateTime s_Start = DateTime.UtcNow;
        public static double dspTime => (DateTime.UtcNow - s_Start).TotalSeconds;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static int outputSampleRate => 48000;
    }

    // Captures the mixed output for recording: the stand-in mixes silence, one capture frame's worth of samples at a time.
    public static class AudioRenderer
    {
        private static bool s_Running;
        private static int s_LastFrame = -1;

        public static bool Start()
        {
            s_Running = true;
            s_LastFrame = Time.frameCount;
            return true;
        }

        public static bool Stop()
        {
            s_Running = false;
            return true;
        }

        public static int GetSampleCountForCaptureFrame()
        {
            if (!s_Running) return 0;
            // Sample frames, one per output sample time; the caller's buffer holds one value per channel of each.
            float seconds = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Time.unscaledDeltaTime;
            return (int)(seconds * AudioSettings.outputSampleRate);
        }

        public static bool Render(NativeArray<float> buffer)
        {
            if (!s_Running) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    // A mixer of the stand-in has no groups and no exposed parameters (those come from the game's mixer asset).
    public class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.Empty<AudioMixerGroup>();
        public bool SetFloat(string name, float value) => false;
        public bool GetFloat(string name, out float value)
        {
            value = 0f;
            return false;
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
