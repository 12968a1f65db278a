/*
 * Decodes raw or run-length-encoded true-color and grayscale TGA images into a 32-bit ARGB Bitmap.
 * It reads the 18-byte header and skips the image ID. Each pixel goes into a byte buffer at the
 * position set by the origin bits. The buffer is then copied row by row into the locked bitmap.
 * Color-mapped images, unsupported depths and sides above 8192 pixels are rejected.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace QUADENIA.MELVERIO.Importing
{
    internal static class TgaImage
    {
        internal static Bitmap Decode(Stream input)
        {
            // leaveOpen is true, so disposing the reader leaves the caller's stream open.
            using (var reader = new BinaryReader(input, System.Text.Encoding.UTF8, true))
            {
                var header = reader.ReadBytes(18);
                // A nonzero header[1] means a color map, which is rejected. Types 2 and 3 are raw
                // color and gray; 10 and 11 are their RLE forms.
                if (header.Length != 18 || header[1] != 0 || (header[2] != 2 && header[2] != 3 && header[2] != 10 && header[2] != 11))
                    throw new InvalidDataException("unsupported or corrupt image; use PNG, JPEG, BMP, GIF, TIFF or TGA maps");
                // Width and height are little-endian 16-bit values.
                int width = header[12] | (header[13] << 8), height = header[14] | (header[15] << 8);
                int bits = header[16];
                bool grayscale = header[2] == 3 || header[2] == 11, rle = header[2] >= 10;
                if (width < 1 || height < 1 || width > 8192 || height > 8192 || !(grayscale ? bits == 8 || bits == 16 : bits == 16 || bits == 24 || bits == 32))
                    throw new InvalidDataException("unsupported TGA dimensions or pixel format");
                // header[0] is the length of the image ID field, which is skipped.
                if (reader.ReadBytes(header[0]).Length != header[0]) throw new EndOfStreamException("Truncated TGA header.");
                // At 8192 x 8192 the buffer is 268,435,456 bytes, which still fits in an int.
                int total = width * height, pixel = 0; var rgba = new byte[total * 4];
                while (pixel < total)
                {
                    // In RLE data the low 7 bits hold the run length minus one, so 0x83 gives 4
                    // pixels. A set high bit repeats one color; a clear one means raw pixels
                    // follow. Raw images use packet 0, one pixel per pass.
                    int packet = rle ? reader.ReadByte() : 0;
                    int run = rle ? (packet & 127) + 1 : 1;
                    // A run may not write past the last pixel.
                    if (run > total - pixel) throw new InvalidDataException("Invalid TGA pixel run.");
                    byte[] color = null;
                    for (int i = 0; i < run; i++)
                    {
                        if (i == 0 || (packet & 128) == 0)
                        {
                            var raw = reader.ReadBytes(bits / 8);
                            if (raw.Length != bits / 8) throw new EndOfStreamException("Truncated TGA pixels.");
                            // TGA stores pixels as B, G, R(, A). The buffer keeps that order,
                            // which is the byte order of Format32bppArgb in memory.
                            if (grayscale) color = new[] { raw[0], raw[0], raw[0], bits == 16 ? raw[1] : (byte)255 };
                            else if (bits == 16)
                            {
                                // The 5-bit channels are scaled so that 31 becomes 255 and 16
                                // becomes 131. The top bit acts as alpha only when the
                                // descriptor's low nibble declares alpha bits; otherwise the pixel
                                // is opaque.
                                int bgra = raw[0] | (raw[1] << 8);
                                color = new[] {
                                    (byte)((bgra & 31) * 255 / 31), (byte)(((bgra >> 5) & 31) * 255 / 31), (byte)(((bgra >> 10) & 31) * 255 / 31),
                                    (byte)((header[17] & 15) == 0 || (bgra & 32768) != 0 ? 255 : 0) };
                            }
                            else color = new[] { raw[0], raw[1], raw[2], bits == 32 && (header[17] & 15) != 0 ? raw[3] : (byte)255 };
                        }
                        int x = pixel % width, y = pixel / width;
                        if ((header[17] & 16) != 0) x = width - 1 - x;
                        // Bit 5 clear means rows are stored bottom-up. With height 4, the first
                        // stored row lands at y = 3.
                        if ((header[17] & 32) == 0) y = height - 1 - y;
                        Buffer.BlockCopy(color, 0, rgba, (y * width + x) * 4, 4); pixel++;
                    }
                }
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // The bitmap stride may exceed width * 4, so rows are copied one at a time.
                try { for (int y = 0; y < height; y++) System.Runtime.InteropServices.Marshal.Copy(rgba, y * width * 4, IntPtr.Add(data.Scan0, y * data.Stride), width * 4); }
                finally { bitmap.UnlockBits(data); }
                return bitmap;
            }
        }
    }
}
