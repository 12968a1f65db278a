/*
 * RecordingFloatCodec shrinks repeated float samples. The writer XORs each float's raw bits with
 * the value written in the same slot of the previous sample and emits the result as a 7-bit
 * varint; the reader reverses this with its own slot list. Unchanged values therefore cost one
 * byte. The file also declares the drive HUD modes, the camera rig channel flags, and plain
 * Animator and bot health rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class RecordingFloatCodec
    {
        /// <summary>
        /// Explicit layout places the float and the uint at the same offset, so the float's raw
        /// bits are read and written without numeric conversion.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct Bits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] internal float Value;
            [System.Runtime.InteropServices.FieldOffset(0)] internal uint Word;
        }

        internal sealed class Writer : BinaryWriter
        {
            /// <summary>
            /// _slot is the position within the current sample. _previous holds the last word
            /// written at each position.
            /// </summary>
            private int _slot;
            private readonly List<uint> _previous = new List<uint>();

            /// <summary>
            /// The final true leaves the stream open when the writer is disposed.
            /// </summary>
            internal Writer(Stream stream) : base(stream, Encoding.UTF8, true) { }
            /// <summary>
            /// Must be called before each sample so every slot lines up with the same slot of the
            /// sample before.
            /// </summary>
            internal void BeginSample() => _slot = 0;
            public override void Write(float value)
            {
                var bits = new Bits { Value = value };
                var word = bits.Word;
                // A slot seen for the first time is XORed with 0, so its full bit pattern is
                // written.
                var delta = word ^ (_slot < _previous.Count ? _previous[_slot] : 0U);
                if (_slot == _previous.Count) _previous.Add(word);
                else _previous[_slot] = word;
                _slot++;
                // Writes 7 bits per byte with a continuation flag. For example, delta 0x12345
                // becomes bytes C5 C6 04, and a delta of 0 becomes a single 00. A 32-bit value
                // takes at most five bytes.
                while (delta >= 0x80U) { Write((byte)((delta & 0x7fU) | 0x80U)); delta >>= 7; }
                Write((byte)delta);
            }
        }

        internal sealed class Reader : BinaryReader
        {
            private readonly List<uint> _previous;
            private int _slot;

            /// <summary>
            /// The previous-word list comes from the caller, so decoding continues from whatever
            /// slot history that list already holds.
            /// </summary>
            internal Reader(Stream stream, List<uint> previous) : base(stream, Encoding.UTF8, true) => _previous = previous;
            public override float ReadSingle()
            {
                uint delta = 0; int shift = 0; byte next;
                do {
                    next = ReadByte();
                    // At shift 28 only 4 bits of a uint remain. A fifth byte with any of its upper
                    // four bits set, including the continuation bit, cannot fit and is rejected.
                    if (shift == 28 && (next & 0xf0) != 0) throw new InvalidDataException("Invalid recording float delta.");
                    delta |= (uint)(next & 0x7f) << shift; shift += 7;
                } while ((next & 0x80) != 0);
                // XOR with the same slot's previous word recovers the original bits, mirroring the
                // writer.
                var word = delta ^ (_slot < _previous.Count ? _previous[_slot] : 0U);
                if (_slot == _previous.Count) _previous.Add(word);
                else _previous[_slot] = word;
                _slot++;
                var bits = new Bits { Word = word };
                return bits.Value;
            }
        }
    }
}
namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Hudless is 0, Gauges is 1 and GaugesAndControls is 2.
    /// </summary>
    internal enum DriveHudMode
    {
        Hudless,
        Gauges,
        GaugesAndControls,
        // Off is the hudless mode: no gauges and no controls.
        Off = Hudless
    }

    /// <summary>
    /// The ushort backing allows 16 flags, bits 0 to 15, and all of them are defined.
    /// </summary>
    [Flags]
    public enum DemoCameraRigChannels : ushort
    {
        None = 0, Target = 1 << 0, FocusEnabled = 1 << 1, LookAtEnabled = 1 << 2,
        FollowEnabled = 1 << 3, KeepHorizon = 1 << 4, ManualFocusDistance = 1 << 5,
        FocusOffset = 1 << 6, FocusTransition = 1 << 7, Aperture = 1 << 8,
        PositionDamping = 1 << 9, RotationDamping = 1 << 10, FollowOffset = 1 << 11,
        ShakeEnabled = 1 << 12, ShakePosition = 1 << 13, ShakeRotation = 1 << 14,
        /// <summary>
        /// Shake combines bits 12 to 15 so all shake settings can be set or tested together.
        /// </summary>
        ShakeDynamics = 1 << 15, Shake = ShakeEnabled | ShakePosition | ShakeRotation | ShakeDynamics,
        /// <summary>
        /// All is 0xFFFF, every defined bit.
        /// </summary>
        All = ushort.MaxValue
    }

    /// <summary>One explicit Animator parameter. The value field in use depends on Type.</summary>
    [Serializable]
    public struct DemoAnimatorParameterState
    {
        public int Hash;
        /// <summary>
        /// A single byte selects which of the three value fields below holds the parameter's value.
        /// </summary>
        public byte Type;
        public bool BoolValue;
        public int IntValue;
        public float FloatValue;
    }

    /// <summary>One resolved Animator layer. HasWeight distinguishes a real zero weight from an unsampled field.</summary>
    [Serializable]
    public struct DemoAnimationLayerState
    {
        public int Layer;
        public int StateHash;
        public float NormalizedTime;
        public float Weight;
        public bool HasWeight;
    }

    /// <summary>Small bot health row. BodyPart is an EBodyPart numeric value.</summary>
    [Serializable]
    public struct DemoBotHealth
    {
        public int BodyPart;
        public float Current;
        public float Maximum;
    }
}
