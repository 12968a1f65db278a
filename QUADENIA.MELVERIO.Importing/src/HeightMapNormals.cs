/*
 * Converts a BGRA height map, read as pixel luminance, into a same-sized normal map using wrapped
 * central differences, storing X in alpha and Y in green with red and blue fixed at 255.
 */
namespace QUADENIA.MELVERIO.Importing
{
    internal static class HeightMapNormals
    {
        internal static byte[] Pack(byte[] bgra, int width, int height, float depth = 0.01f)
        {
            if (width < 1 || height < 1 || width > 8192 || height > 8192 || bgra.Length != checked(width * height * 4))
            {
                throw new System.ArgumentException("Invalid height-map dimensions.");
            }

            float Sample(int x, int y)
            {
                // Adding the size before the modulo wraps the ±1 neighbours, so x = -1 on width 4
                // reads column 3.
                int offset = ((y + height) % height * width + (x + width) % width) * 4;
                return (bgra[offset + 2] * 0.2126f + bgra[offset + 1] * 0.7152f + bgra[offset] * 0.0722f) / 255f;
            }

            var result = new byte[bgra.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Neighbours 1 and 0 with width 100 and depth 0.01 give -0.5.
                    float xx = -(Sample(x + 1, y) - Sample(x - 1, y)) * width * depth * 0.5f;
                    float yy = (Sample(x, y + 1) - Sample(x, y - 1)) * height * depth * 0.5f;
                    float inverseLength = 1 / (float)System.Math.Sqrt(xx * xx + yy * yy + 1);
                    int o = (y * width + x) * 4;
                    result[o + 2] = result[o] = (byte)255;
                    // Maps the normalized component from -1..1 onto 0..255; Z is not stored.
                    result[o + 1] = (byte)System.Math.Round((yy * inverseLength * .5f + .5f) * 255f);
                    result[o + 3] = (byte)System.Math.Round((xx * inverseLength * .5f + .5f) * 255f);
                }
            }

            return result;
        }
    }
}
