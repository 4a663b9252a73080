/*
 * Cleans an RGBA byte image for use as an icon, working on a copy so the caller's array is left
 * unchanged. Pixels with alpha below 128 become fully transparent with a fixed dark colour. Each
 * remaining pixel that touches a transparent pixel or the image border is then treated as an edge
 * and recoloured by the rules below.
 */
using System;

namespace ImmersiveTrader.Roots;

internal static class IconMatte
{
    internal static byte[] Clean(byte[] rgba, int width, int height)
    {
        // The length must match exactly, so a 2x2 image needs 16 bytes.
        if (width < 1 || height < 1 || rgba.Length != width * height * 4)
            throw new ArgumentException("Invalid RGBA image");
        var result = (byte[])rgba.Clone();
        for (var i = 0; i < result.Length; i += 4)
            if (result[i + 3] < 128)
            {
                result[i] = 36;
                result[i + 1] = 27;
                result[i + 2] = 21;
                result[i + 3] = 0;
            }

        // Edge and colour tests read this snapshot, so colours written into result never affect
        // the tests for later pixels.
        var source = (byte[])result.Clone();
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var index = (y * width + x) * 4;
            if (source[index + 3] == 0) continue;
            var edge = false;
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var nx = x + dx;
                var ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height || source[((ny * width + nx) * 4) + 3] == 0)
                    edge = true;
            }

            if (!edge) continue;
            var min = Math.Min(source[index], Math.Min(source[index + 1], source[index + 2]));
            var max = Math.Max(source[index], Math.Max(source[index + 1], source[index + 2]));
            // Light, low-saturation edges become a fixed dark brown; for example (200,190,170) has
            // min 170 and spread 30, so it is replaced.
            if (min >= 130 && max - min <= 65)
            {
                result[index] = 48;
                result[index + 1] = 35;
                result[index + 2] = 26;
            }
            else if (source[index + 3] < 240)
            {
                // Other partly transparent edges have each channel capped, so (120,100,80) becomes
                // (64,48,36).
                result[index] = (byte)Math.Min(result[index], (byte)64);
                result[index + 1] = (byte)Math.Min(result[index + 1], (byte)48);
                result[index + 2] = (byte)Math.Min(result[index + 2], (byte)36);
            }
        }

        return result;
    }
}
