/*
 * Gives UI images a shared rounded-rectangle sprite. On first use it builds a 24x24 white texture
 * with 6 px anti-aliased corners and caches the sprite in a static field. Each call assigns that
 * sprite and switches the image to sliced mode, so the 6 px borders keep the corners fixed while
 * the middle stretches.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

internal static class SPTVFXConsoleSurface
{
    private static Sprite? _rounded;

    internal static void Round(Image image)
    {
        if (_rounded == null)
        {
            const int size = 24;
            const int radius = 6;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Console rounded surface"
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Distance from the pixel centre past the straight part of the edge, for
                    // example x = 0 gives max(5.5, -17.5) = 5.5, while middle pixels go negative
                    // and are clamped to 0.
                    var dx = Mathf.Max(radius - x - .5f, x + .5f - (size - radius));
                    var dy = Mathf.Max(radius - y - .5f, y + .5f - (size - radius));
                    var distance = new Vector2(Mathf.Max(0f, dx), Mathf.Max(0f, dy)).magnitude;
                    // This gives a one-pixel soft edge, for example corner pixel (0,0) has
                    // distance ≈ 7.78 and alpha 0, while pixels away from the corners have
                    // distance 0 and alpha 1.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius + .5f - distance));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            // The border of radius on every side is what Sliced mode keeps unscaled.
            _rounded = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
        }
        image.sprite = _rounded;
        image.type = Image.Type.Sliced;
    }
}
