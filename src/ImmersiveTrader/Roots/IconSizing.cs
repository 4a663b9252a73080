/*
 * Fits an icon texture into the frame of an existing sprite. Fit first cleans the input in place
 * through IconMatte. When an original sprite and a GPU are present, it blits the original's region
 * into a temporary render texture to learn its size and opaque bounds. It then scales the input's
 * opaque bounds into that box, or into a centred box of the given fill fraction, by block
 * averaging. The result is cleaned again and wrapped in a sprite that keeps the original's pivot
 * and pixels per unit; otherwise the cleaned input is wrapped as is with a centre pivot.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Roots;

internal static class IconSizing
{
    /// <summary>
    /// The Null device type means no rendering device, so offscreen rendering and blits are
    /// skipped.
    /// </summary>
    internal static bool NoGpu => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    internal static Sprite Fit(Texture2D input, Sprite original, float fill = 0f)
    {
        // This changes the caller's texture, so the input must be readable.
        Clean(input);
        if (!original || NoGpu) return Sprite.Create(input, new Rect(0, 0, input.width, input.height), new Vector2(.5f, .5f));
        var width = Mathf.RoundToInt(original.rect.width);
        var height = Mathf.RoundToInt(original.rect.height);
        var sourceRect = original.textureRect;
        var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        var previous = RenderTexture.active;
        Texture2D source = null;
        try
        {
            // The scale and offset are in UV units and cut the sprite's rect out of its atlas; for
            // example, a 512-wide atlas with rect x 128 and width 64 gives scale 0.125 and offset
            // 0.25.
            Graphics.Blit(original.texture, temporary, new Vector2(sourceRect.width / original.texture.width, sourceRect.height / original.texture.height), new Vector2(sourceRect.x / original.texture.width, sourceRect.y / original.texture.height));
            RenderTexture.active = temporary;
            source = new Texture2D(width, height, TextureFormat.RGBA32, false);
            source.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            source.Apply();
            // By default the new art takes the place of the original art's opaque area.
            var target = Bounds(source);
            var art = Bounds(input);
            if (fill > 0)
            {
                // With width 64 and fill 0.8 the box is 51 wide, starting at x (64-51)/2 = 6.
                var targetWidth = Mathf.RoundToInt(width * fill);
                var targetHeight = Mathf.RoundToInt(height * fill);
                target = new RectInt((width - targetWidth) / 2, (height - targetHeight) / 2, targetWidth, targetHeight);
            }

            // A single scale keeps the aspect ratio: a 50x40 target with 100x100 art gives
            // min(0.5, 0.4) = 0.4, so the art becomes 40x40, centred 5 pixels in from target.x.
            var scale = Mathf.Min((float)target.width / art.width, (float)target.height / art.height);
            var resizedWidth = Mathf.Max(1, Mathf.RoundToInt(art.width * scale));
            var resizedHeight = Mathf.Max(1, Mathf.RoundToInt(art.height * scale));
            var offsetX = target.x + (target.width - resizedWidth) / 2;
            var offsetY = target.y + (target.height - resizedHeight) / 2;
            var pixels = new Color32[width * height];
            var sourcePixels = input.GetPixels32();
            for (var y = 0; y < resizedHeight; y++)
            for (var x = 0; x < resizedWidth; x++)
            {
                var xx = offsetX + x;
                var yy = offsetY + y;
                // Resized pixels that fall outside the canvas are dropped.
                if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                // Average the source block this output pixel represents, premultiplied by alpha.
                var sourceX = art.x + x * art.width / resizedWidth;
                // Max guarantees at least one source pixel per block when upscaling; with art
                // width 10 and resized width 20, x = 0 would otherwise give an empty range.
                var sourceX2 = Mathf.Max(sourceX + 1, art.x + (x + 1) * art.width / resizedWidth);
                var sourceY = art.y + y * art.height / resizedHeight;
                var sourceY2 = Mathf.Max(sourceY + 1, art.y + (y + 1) * art.height / resizedHeight);
                float red = 0, green = 0, blue = 0, alpha = 0;
                var samples = 0;
                // Sampling stops at the input's edges.
                for (var sy = sourceY; sy < sourceY2 && sy < input.height; sy++)
                for (var sx = sourceX; sx < sourceX2 && sx < input.width; sx++)
                {
                    var sample = sourcePixels[sy * input.width + sx];
                    red += sample.r * sample.a;
                    green += sample.g * sample.a;
                    blue += sample.b * sample.a;
                    alpha += sample.a;
                    samples++;
                }

                // Colours are weighted by alpha, so transparent samples add no colour; alpha is
                // the mean over the block. Blocks with no alpha keep the default transparent
                // black.
                if (alpha > 0)
                    pixels[yy * width + xx] = new Color32(
                        (byte)(red / alpha),
                        (byte)(green / alpha),
                        (byte)(blue / alpha),
                        (byte)(alpha / samples));
            }

            var output = new Texture2D(width, height, TextureFormat.RGBA32, false);
            output.SetPixels32(pixels);
            // Averaging creates new partly transparent edge pixels, so the matte is applied again.
            Clean(output);
            output.Apply();
            // Point filtering keeps the block-averaged pixels sharp when the sprite is scaled.
            output.filterMode = FilterMode.Point;
            // Clamping repeats the border pixel instead of wrapping in from the far side.
            output.wrapMode = TextureWrapMode.Clamp;
            // The pivot is converted from pixels to a fraction of the rect, matching the original
            // sprite's anchor.
            return Sprite.Create(output, new Rect(0, 0, width, height), new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height), original.pixelsPerUnit);
        }
        finally
        {
            // This runs on both success and failure: the active render texture is restored, the
            // temporary is released, and the readback copy is destroyed.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            if (source) Object.Destroy(source);
        }
    }

    /// <summary>
    /// Copies the pixels into interleaved RGBA bytes, runs IconMatte.Clean, writes the result back
    /// and uploads it with Apply.
    /// </summary>
    private static void Clean(Texture2D texture)
    {
        var pixels = texture.GetPixels32();
        var bytes = new byte[pixels.Length * 4];
        for (var i = 0; i < pixels.Length; i++)
        {
            bytes[i * 4] = pixels[i].r;
            bytes[i * 4 + 1] = pixels[i].g;
            bytes[i * 4 + 2] = pixels[i].b;
            bytes[i * 4 + 3] = pixels[i].a;
        }

        bytes = IconMatte.Clean(bytes, texture.width, texture.height);
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        texture.SetPixels32(pixels);
        texture.Apply();
    }

    /// <summary>
    /// Returns the smallest rectangle holding every pixel with alpha above 16, in texture
    /// coordinates with y from the bottom.
    /// </summary>
    private static RectInt Bounds(Texture2D texture)
    {
        var pixels = texture.GetPixels32();
        var left = texture.width;
        var right = -1;
        var bottom = texture.height;
        var top = -1;
        for (var y = 0; y < texture.height; y++)
        for (var x = 0; x < texture.width; x++)
            if (pixels[y * texture.width + x].a > 16)
            {
                left = Mathf.Min(left, x);
                right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y);
                top = Mathf.Max(top, y);
            }

        // Right stays below left only when no pixel passed, and then the whole texture is used, so
        // widths are never zero.
        return right < left
            ? new RectInt(0, 0, texture.width, texture.height)
            : new RectInt(left, bottom, right - left + 1, top - bottom + 1);
    }
}
