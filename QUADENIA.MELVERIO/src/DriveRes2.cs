using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The RES2 engine sound sets: names, which set an "Auto" vehicle gets, the clips each set
    /// ships (embedded under SPTVFX.VehicleAudio.&lt;set&gt;.&lt;clip&gt;.wav) and the WAV reader.
    /// </summary>
    internal static class DriveRes2Data
    {
        /// <summary>Engine loops are recorded on load and off load at these engine speeds.</summary>
        internal static readonly int[] LayerRpms = { 1000, 2000, 3000, 4000, 5000, 6000, 7000 };
        internal const string Idle = "idle", Startup = "startup", Shutdown = "shutdown", Wind = "windNoiseClip";

        internal sealed class Wave
        {
            internal int Frames, Channels, Frequency;
            /// <summary>Interleaved samples in -1..1, Frames × Channels long.</summary>
            internal float[] Samples;
        }

        internal static bool Uses(DemoDriveSound sound)
            => sound >= DemoDriveSound.Res2ItalianV8 && sound <= DemoDriveSound.Res2GermanI6Alternate;

        internal static string Name(DemoDriveSound sound)
        {
            switch (sound)
            {
                case DemoDriveSound.Auto: return "Auto (matches the vehicle)";
                case DemoDriveSound.Res2ItalianV8: return "Italian V8";
                case DemoDriveSound.Res2GermanI6: return "German inline six";
                case DemoDriveSound.Res2GermanI4: return "German inline four";
                case DemoDriveSound.Res2ClassicV8: return "Classic V8";
                case DemoDriveSound.Res2Rotary: return "Rotary";
                case DemoDriveSound.Res2GermanI6Alternate: return "German inline six (alternate)";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// A chosen set is kept; Auto picks by imported model: the Italian sports car gets the V8,
        /// the pickup the inline four, anything else the inline six.
        /// </summary>
        internal static DemoDriveSound Resolve(DemoDriveSound sound, string modelId)
        {
            if (Uses(sound)) return sound;
            if (modelId == "ferrari-308-gts-1986") return DemoDriveSound.Res2ItalianV8;
            if (modelId == "toyota-pickup-1985") return DemoDriveSound.Res2GermanI4;
            return DemoDriveSound.Res2GermanI6;
        }

        internal static string Folder(DemoDriveSound sound)
        {
            switch (Resolve(sound, null))
            {
                case DemoDriveSound.Res2ItalianV8: return "italian-v8";
                case DemoDriveSound.Res2GermanI4: return "german-i4";
                case DemoDriveSound.Res2ClassicV8: return "classic-v8";
                case DemoDriveSound.Res2Rotary: return "rotary";
                case DemoDriveSound.Res2GermanI6Alternate: return "german-i6-alt";
                default: return "german-i6";
            }
        }

        internal static string ResourceName(DemoDriveSound sound, string clip)
            => "SPTVFX.VehicleAudio." + Folder(sound) + "." + clip + ".wav";

        internal static string OnLoad(int rpm) => "on_" + rpm;
        internal static string OffLoad(int rpm) => "off_" + rpm;

        /// <summary>
        /// Engine level for the ignition state: rising over 0.6 s after a start, falling over
        /// 0.8 s after a stop.
        /// </summary>
        internal static float Running(bool ignition, double engineAge)
        {
            double t = Math.Max(0.0, engineAge);
            return (float)(ignition ? RouteAudioData.Smooth(t / 0.6) : 1.0 - RouteAudioData.Smooth(t / 0.8));
        }

        /// <summary>
        /// Sample to start a one-shot at when its event began age seconds ago, kept inside the clip.
        /// </summary>
        internal static int EventOffset(double age, int frequency, int samples)
        {
            if (samples <= 0 || double.IsNaN(age)) return 0;
            return (int)Math.Max(0, Math.Min(samples - 1, Math.Floor(Math.Max(0.0, age) * frequency)));
        }

        /// <summary>
        /// Reads a RIFF WAVE file: 8, 16, 24 or 32-bit PCM, or 32-bit float. Throws on anything else.
        /// </summary>
        internal static Wave ReadWave(Stream stream)
        {
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAVE file.");
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
                int format = 0, channels = 0, frequency = 0, bits = 0;
                byte[] data = null;
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    uint size = reader.ReadUInt32();
                    if (size > stream.Length - stream.Position) throw new InvalidDataException("Truncated WAVE chunk.");
                    if (id == "fmt ")
                    {
                        format = reader.ReadUInt16(); channels = reader.ReadUInt16(); frequency = (int)reader.ReadUInt32();
                        reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                        // 0xFFFE (extensible) carries the real format in its sub-format GUID.
                        if (format == 0xFFFE && size >= 26) { reader.ReadBytes(8); format = reader.ReadUInt16(); reader.ReadBytes((int)size - 26); }
                        else reader.ReadBytes((int)size - 16);
                    }
                    else if (id == "data") data = reader.ReadBytes((int)size);
                    else reader.ReadBytes((int)size);
                    if ((size & 1) != 0 && stream.Position < stream.Length) reader.ReadByte();
                }
                if (data == null || channels < 1 || channels > 8 || frequency < 1000 || frequency > 192000)
                    throw new InvalidDataException("Unsupported WAVE layout.");
                if (!(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(format == 3 && bits == 32))
                    throw new InvalidDataException("Unsupported WAVE sample format.");
                int bytes = bits / 8, count = data.Length / bytes;
                var samples = new float[count - count % channels];
                for (int i = 0; i < samples.Length; i++)
                {
                    int o = i * bytes;
                    samples[i] = format == 3 ? BitConverter.ToSingle(data, o)
                        : bits == 8 ? (data[o] - 128) / 128f
                        : bits == 16 ? BitConverter.ToInt16(data, o) / 32768f
                        : bits == 24 ? ((data[o] | data[o + 1] << 8 | (sbyte)data[o + 2] << 16)) / 8388608f
                        : BitConverter.ToInt32(data, o) / 2147483648f;
                }
                return new Wave { Channels = channels, Frequency = frequency, Frames = samples.Length / channels, Samples = samples };
            }
        }
    }

    /// <summary>
    /// One RES2 sound set and its loaded clips, shared by every voice that plays the set. The clips
    /// belong to whoever loaded them; the bank only indexes them by clip name.
    /// </summary>
    internal sealed class DriveRes2Bank
    {
        internal readonly DemoDriveSound Sound;
        internal readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        internal bool Loaded { get; private set; }

        internal DriveRes2Bank(DemoDriveSound sound) { Sound = DriveRes2Data.Resolve(sound, null); }

        /// <summary>
        /// Loads the set's clips through the loader, which takes an embedded resource name and
        /// returns null for a clip the set does not ship. Startup, shutdown and wind are required.
        /// </summary>
        internal void Load(Func<string, AudioClip> load)
        {
            if (Loaded) return;
            foreach (string name in new[] { DriveRes2Data.Startup, DriveRes2Data.Shutdown, DriveRes2Data.Wind })
                Clips[name] = load(DriveRes2Data.ResourceName(Sound, name))
                    ?? throw new InvalidDataException("Engine sound set " + DriveRes2Data.Name(Sound) + " lacks " + name + ".");
            Add(load, DriveRes2Data.Idle);
            foreach (int rpm in DriveRes2Data.LayerRpms)
            {
                Add(load, DriveRes2Data.OnLoad(rpm));
                Add(load, DriveRes2Data.OffLoad(rpm));
            }
            Loaded = true;
        }

        private void Add(Func<string, AudioClip> load, string name)
        {
            AudioClip clip = load(DriveRes2Data.ResourceName(Sound, name));
            if (clip != null) Clips[name] = clip;
        }
    }

    /// <summary>
    /// The engine of one vehicle: a looped source per RES2 layer, cross-faded by engine speed and
    /// load and pitched to the engine speed, under the vehicle's sound root.
    /// </summary>
    internal sealed class DriveRes2Voice : IDisposable
    {
        private sealed class Layer { internal AudioSource Source; internal float Rpm; internal bool OnLoad; internal bool Idle; }
        private readonly List<Layer> _layers = new List<Layer>();
        private readonly GameObject _root;

        internal DriveRes2Bank Bank { get; }

        internal DriveRes2Voice(Transform parent, DriveRes2Bank bank, Func<string, AudioClip> load, AudioMixerGroup mixer)
        {
            Bank = bank;
            bank.Load(load);
            _root = new GameObject("RES2 " + DriveRes2Data.Folder(bank.Sound));
            _root.transform.SetParent(parent, false);
            if (bank.Clips.ContainsKey(DriveRes2Data.Idle)) AddLayer(DriveRes2Data.Idle, 0f, true, true, mixer);
            foreach (int rpm in DriveRes2Data.LayerRpms)
            {
                AddLayer(DriveRes2Data.OnLoad(rpm), rpm, true, false, mixer);
                AddLayer(DriveRes2Data.OffLoad(rpm), rpm, false, false, mixer);
            }
        }

        private void AddLayer(string name, float rpm, bool onLoad, bool idle, AudioMixerGroup mixer)
        {
            if (!Bank.Clips.TryGetValue(name, out AudioClip clip)) return;
            AudioSource source = _root.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.volume = 0f;
            source.outputAudioMixerGroup = mixer;
            _layers.Add(new Layer { Source = source, Rpm = rpm, OnLoad = onLoad, Idle = idle });
        }

        /// <summary>
        /// Sets every layer from the engine state. The two layers recorded nearest the current
        /// speed share the volume, on-load layers follow the throttle and off-load layers the lift,
        /// and the idle loop takes over near idle. Voices beyond their range from the listener are
        /// stopped rather than mixed at zero.
        /// </summary>
        internal void Update(RouteAudioState state, DemoDriveFrame frame, DemoRouteAudio audio, double elapsed, float speed, AudioListener listener, bool reset)
        {
            if (reset) Stop();
            bool audible = speed > 0f && state.Engine > 0f && audio.Volume > 0f &&
                (listener == null || Vector3.Distance(listener.transform.position, _root.transform.position) <= audio.Range * 1.1f);
            if (!audible) { Stop(); return; }
            float rpm = Math.Max(1f, state.Rpm);
            float load = Mathf.Clamp01(state.Load);
            float idle = Mathf.Clamp01(1f - (float)RouteAudioData.Smooth((rpm - audio.IdleRpm) / 600f));
            float level = audio.Volume * state.Engine;
            int[] rpms = DriveRes2Data.LayerRpms;
            // Weight of each recorded speed: linear between the two neighbours of the current rpm.
            float position = Mathf.Clamp((rpm - rpms[0]) / (rpms[1] - rpms[0]), 0f, rpms.Length - 1);
            foreach (Layer layer in _layers)
            {
                float weight;
                if (layer.Idle) weight = idle;
                else
                {
                    float index = Array.IndexOf(rpms, (int)layer.Rpm);
                    weight = Math.Max(0f, 1f - Math.Abs(position - index)) * (1f - idle);
                    weight *= layer.OnLoad ? Mathf.Lerp(.35f, 1f, load) : 1f - load;
                }
                float recorded = layer.Idle ? Math.Max(1f, audio.IdleRpm) : layer.Rpm;
                layer.Source.pitch = Mathf.Clamp(rpm / recorded, .5f, 2f) * speed * (state.Detune > 0f ? state.Detune : 1f);
                layer.Source.volume = Mathf.Clamp01(level * weight);
                layer.Source.maxDistance = audio.Range;
                if (weight <= 0f) { if (layer.Source.isPlaying) layer.Source.Stop(); continue; }
                if (!layer.Source.isPlaying)
                {
                    // Loops start at a point set by the elapsed time, so voices of several
                    // vehicles do not phase together.
                    AudioClip clip = layer.Source.clip;
                    layer.Source.timeSamples = clip.samples > 0 ? (int)((long)(Math.Abs(elapsed + layer.Rpm) * clip.frequency) % clip.samples) : 0;
                    layer.Source.Play();
                }
            }
        }

        internal void Stop()
        {
            foreach (Layer layer in _layers)
                if (layer.Source != null && layer.Source.isPlaying) layer.Source.Stop();
        }

        public void Dispose()
        {
            Stop();
            _layers.Clear();
            if (_root != null) Object.Destroy(_root);
        }
    }
}
