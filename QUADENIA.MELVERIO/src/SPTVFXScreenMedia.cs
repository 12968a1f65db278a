/*
 * Describes media shown on a renderer: the source, renderer path and material slot, placement,
 * loop, glow and volume settings, and timed keys that switch source or jump position. Validate
 * rejects non-finite or out-of-range values, unordered keys and absolute URIs other than files or
 * http(s). Sample relies on keys that passed it. ScreenMediaSyncClock is fed the wanted position
 * each frame and decides when the player must seek, telling deliberate jumps apart from ordinary
 * drift.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    [Serializable]
    internal sealed class ScreenMediaData {
        public string Source;
        public string RendererPath;
        public int Material;
        public bool Overlay, Flip, Loop = true, Glow, GlowReverse;
        public float Volume, Start, Offset, GlowStrength = 2f, GlowRange = 3f;
        public DemoVector3 Position, Scale = new Vector3(1f, .5625f, 1);
        public DemoQuaternion Rotation = Quaternion.identity;
        public List<ScreenMediaKey> Keys = new List<ScreenMediaKey>();
        /// <summary>
        /// Deep copy by a JSON round trip, so the copy's key list and keys are separate objects
        /// from the original's.
        /// </summary>
        internal ScreenMediaData Copy() => JsonConvert.DeserializeObject<ScreenMediaData>(JsonConvert.SerializeObject(this));
        /// <summary>
        /// Judged by file extension alone, case-insensitively; a null source has no extension and
        /// is not an image.
        /// </summary>
        internal static bool IsImage(string source) => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(source ?? "").ToLowerInvariant());
        internal void Validate() {
            if (string.IsNullOrWhiteSpace(Source) || Source.Length > 4096 || RendererPath?.Length > 2048 || Material < 0 || Material > 256
                || !ActorAnimationData.Finite(Start) || !ActorAnimationData.Finite(Offset) || !ActorAnimationData.Finite(Volume)
                || !ActorAnimationData.Finite(GlowStrength) || GlowStrength < 0f || GlowStrength > 100f
                || !ActorAnimationData.Finite(GlowRange) || GlowRange < .1f || GlowRange > 100f
                || !SPTVFXDemoController.FinitePoseVector(Position) || !SPTVFXDemoController.FinitePoseVector(Scale) || !DriveModelBasis.Valid(Rotation))
                throw new InvalidDataException("Invalid screen media settings.");
            // A string that does not parse as an absolute URI, such as a relative path, passes
            // this check and is treated as a path.
            if (Uri.TryCreate(Source, UriKind.Absolute, out Uri sourceUri) && !sourceUri.IsFile && sourceUri.Scheme != "http" && sourceUri.Scheme != "https")
                throw new InvalidDataException("Use a local media file or a direct HTTP(S) video URL.");
            if (Keys == null || Keys.Count > 10000) throw new InvalidDataException("Too many media keys.");
            // Starting at -1 lets a first key sit at time 0. Times must rise strictly: keys at 0,
            // 2, 2 fail on the second 2.
            float previous = -1f;
            foreach (ScreenMediaKey key in Keys) {
                if (key == null || !ActorAnimationData.Finite(key.Time) || key.Time < 0f || key.Time <= previous || !ActorAnimationData.Finite(key.Position) || key.Position < 0f
                    || string.IsNullOrWhiteSpace(key.Source) || key.Source.Length > 4096)
                    throw new InvalidDataException("Media keys need unique ordered times, a source and a nonnegative media position.");
                if (Uri.TryCreate(key.Source, UriKind.Absolute, out Uri keyUri) && !keyUri.IsFile && keyUri.Scheme != "http" && keyUri.Scheme != "https")
                    throw new InvalidDataException("Use a local media file or a direct HTTP(S) video URL.");
                previous = key.Time;
            }
        }
        /// <summary>
        /// The binary search finds how many keys have Time &lt;= time. With keys at 2 and 5 and
        /// time 3, low ends at 1, so the key at 2 governs.
        /// </summary>
        internal ScreenMediaSample Sample(double time) {
            int low = 0, high = Keys.Count;
            while (low < high) {
                int index = low + (high - low) / 2;
                if (Keys[index].Time <= time) low = index + 1; else high = index;
            }
            // Before the first key, the base source plays from Start, shifted by Offset and
            // clamped at 0, with segment -1. Example: Start 4, Offset 1, time 6 gives position 3;
            // time 3 is not playing yet.
            if (low == 0) return new ScreenMediaSample(Source, Math.Max(0, time - Start + Offset), time >= Start);
            ScreenMediaKey current = Keys[low - 1];
            // Within a key, position is the key's Position plus the time since the key while
            // playing, and frozen while not playing. Example: a playing key at 5 with Position 10,
            // at time 7.5, gives 12.5.
            return new ScreenMediaSample(current.Source, current.Position + (current.Playing ? Math.Max(0, time - current.Time) : 0), current.Playing, low - 1);
        }
    }
    internal readonly struct ScreenMediaSample {
        internal readonly string Source;
        internal readonly double Position;
        internal readonly bool Playing;
        internal readonly int Segment;
        internal ScreenMediaSample(string source, double position, bool playing, int segment = -1) { Source = source; Position = position; Playing = playing; Segment = segment; }
    }
    [Serializable]
    internal sealed class ScreenMediaKey {
        public float Time, Position;
        public string Source;
        public bool Playing;
    }
    internal sealed class ScreenMediaHelper : MonoBehaviour {
    }
    /// <summary>
    /// Remembers the previous call's position, wall time, play state, speed and segment, so that it
    /// can predict where the media should be now.
    /// </summary>
    internal sealed class ScreenMediaSyncClock {
        private bool _known, _playing, _pending;
        private double _wall, _position, _driftSince = -1, _lastRecovery = double.NegativeInfinity;
        private float _speed;
        private int _segment;
        /// <summary>
        /// Looped media wraps the error to the nearest period. Example: length 10, desired 9.8,
        /// shown 0.1 gives 9.7, minus 10 = -0.3.
        /// </summary>
        internal static double Error(double desired, double shown, double length, bool loop) {
            double error = desired - shown;
            if (loop && length > 0) error -= Math.Round(error / length) * length;
            return error;
        }
        /// <summary>
        /// A move counts as deliberate when the segment changed, the position stepped back by more
        /// than 1 ms, or it differs from the expected advance by more than max(0.15, half of that
        /// advance). Example: playing at speed 1 for 0.1 s, a step above 0.25 is deliberate. The
        /// very first call always seeks.
        /// </summary>
        internal bool NeedsSeek(double now, double position, double error, bool playing, float speed, int segment, double tolerance, bool seeking, bool force = false) {
            bool intentional = false;
            if (_known) {
                double expected = _playing ? Math.Max(0, now - _wall) * _speed : 0, delta = position - _position;
                intentional = segment != _segment || delta < -.001 || Math.Abs(delta - expected) > Math.Max(.15, expected * .5);
            }
            _pending |= force || !_known || intentional;
            _known = true; _wall = now; _position = position; _playing = playing; _speed = speed; _segment = segment;
            // While a seek is in progress, a request stays pending and is served once seeking
            // ends.
            if (seeking) return false;
            if (_pending) { _pending = false; _driftSince = -1; return true; }
            if (!playing) { _driftSince = -1; return Math.Abs(error) > tolerance; }
            // While playing, errors up to 0.75 s are tolerated. A larger error must last 0.75 s,
            // and drift recoveries are at least 3 s apart.
            if (Math.Abs(error) <= .75) { _driftSince = -1; return false; }
            if (_driftSince < 0) _driftSince = now;
            if (now - _driftSince < .75 || now - _lastRecovery < 3) return false;
            _lastRecovery = now; _driftSince = -1;
            return true;
        }
    }
}
