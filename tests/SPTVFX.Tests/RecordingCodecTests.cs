/*
 * Checks RecordingFloatCodec by writing two three-float samples, measuring the bytes each one
 * adds, and reading them back with one reader per sample. It also checks that a stream holding an
 * oversized delta is refused.
 */
using System.Collections.Generic;
using System.IO;
using QUADENIA.MELVERIO;
using Xunit;

namespace SPTVFX.Tests
{
    public class RecordingCodecTests
    {
        [Fact]
        public void SamplesRoundTripAndUnchangedSlotsCostOneByte()
        {
            // The second sample changes only its middle value; the first and last match the first
            // sample.
            var samples = new[] { new[] { 1f, 2.5f, -3f }, new[] { 1f, 2.75f, -3f } };
            var stream = new MemoryStream();
            var lengths = new List<long>();
            using (var writer = new RecordingFloatCodec.Writer(stream))
                foreach (float[] sample in samples)
                {
                    long start = stream.Length;
                    writer.BeginSample();
                    foreach (float value in sample) writer.Write(value);
                    writer.Flush();
                    lengths.Add(stream.Length - start);
                }
            // In the first sample each of the three floats costs five bytes, so 15 in all.
            Assert.Equal(5 + 5 + 5, lengths[0]);
            // The two unchanged floats take one byte each, which leaves fewer than four bytes for
            // the changed one.
            Assert.True(lengths[1] < 6, "unchanged floats must take one byte each");
            stream.Position = 0;
            // The same list passes through every sample's reader, carrying decoding state from one
            // sample to the next.
            var previous = new List<uint>();
            foreach (float[] sample in samples)
            {
                var reader = new RecordingFloatCodec.Reader(stream, previous);
                foreach (float value in sample) Assert.Equal(value, reader.ReadSingle());
            }
        }

        [Fact]
        public void DeltaWiderThanAWordIsRejected()
        {
            var stream = new MemoryStream(new byte[] { 0xff, 0xff, 0xff, 0xff, 0x1f });
            // The reader must throw InvalidDataException instead of returning a value.
            Assert.Throws<InvalidDataException>(() => new RecordingFloatCodec.Reader(stream, new List<uint>()).ReadSingle());
        }
    }
}
