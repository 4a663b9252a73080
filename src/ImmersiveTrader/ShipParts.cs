using System.Linq;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>The five places of a ship an upgrade is fitted to, in the order the window shows them.</summary>
    internal enum ShipPart { Sail, Oars, Hull, Bow, Lantern }

    /// <summary>Paints the ship scroll icons on flat RGBA floats (four per pixel, rows from the bottom).</summary>
    internal static class ShipScrollPainter
    {
        /// <summary>
        /// A copy of the 128-pixel scroll cell tinted in the biome's colour, with the part's sign in the middle (0 sail,
        /// 1 oars, 2 hull, 3 bow ram) and, when asked, the level in the corner.
        /// </summary>
        internal static float[] Paint(float[] cell, int kind, int level, int biome, bool numeral)
        {
            const int size = 128;
            float[] px = (float[])cell.Clone();
            Color tint = ShipUpgrades.BiomeColors[Mathf.Clamp(biome, 0, ShipUpgrades.BiomeColors.Length - 1)];
            Color ink = tint * 0.45f;
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = Mathf.Lerp(px[i], px[i] * tint.r, 0.6f);
                px[i + 1] = Mathf.Lerp(px[i + 1], px[i + 1] * tint.g, 0.6f);
                px[i + 2] = Mathf.Lerp(px[i + 2], px[i + 2] * tint.b, 0.6f);
            }
            for (int y = 32; y < 96; y++)
                for (int x = 32; x < 96; x++)
                {
                    float u = (x - 64) / 32f, v = (y - 64) / 32f;
                    bool on = kind == 0 ? u > -0.1f && u < 0.1f + (v + 1f) * 0.3f && Mathf.Abs(v) < 0.9f // a mast and its sail
                        : kind == 1 ? Mathf.Abs(u - v * 0.6f + 0.3f) < 0.08f || Mathf.Abs(u - v * 0.6f - 0.3f) < 0.08f // two oars
                        : kind == 2 ? v < 0f && Mathf.Abs(u * u + v * v * 4f - 0.8f) < 0.15f // the hull's curve
                        : Mathf.Abs(v) < 0.5f - Mathf.Abs(u) * 0.5f; // the ram's wedge
                    if (on && px[(y * size + x) * 4 + 3] > 0.1f) Set(px, size, x, y, ink);
                }
            if (numeral) CornerNumeral(px, size, size, level);
            return px;
        }

        /// <summary>Stamps the level as Roman strokes (I, II, III) in the bottom-right corner, in place.</summary>
        internal static void CornerNumeral(float[] rgba, int w, int h, int level)
        {
            int tall = Mathf.Max(4, h / 6), stroke = Mathf.Max(1, w / 48), gap = stroke * 2;
            int right = w - gap * 2, bottom = gap * 2;
            for (int n = 0; n < level; n++)
            {
                int x0 = right - (n + 1) * (stroke + gap);
                // a dark outline first, then the light stroke over it
                Fill(rgba, w, h, x0 - 1, bottom - 1, stroke + 2, tall + 2, new Color(0.1f, 0.07f, 0.05f, 1f));
                Fill(rgba, w, h, x0, bottom, stroke, tall, new Color(1f, 0.93f, 0.75f, 1f));
            }
        }

        private static void Fill(float[] px, int w, int h, int x0, int y0, int fw, int fh, Color c)
        {
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(h, y0 + fh); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(w, x0 + fw); x++) Set(px, w, x, y, c);
        }

        private static void Set(float[] px, int w, int x, int y, Color c)
        {
            int i = (y * w + x) * 4;
            px[i] = c.r; px[i + 1] = c.g; px[i + 2] = c.b; px[i + 3] = Mathf.Max(px[i + 3], c.a);
        }
    }

    /// <summary>Keeps the hull's shields clear of the ship's other upgrade parts: a shield that runs into one is hidden.</summary>
    internal static class ShipShieldClearance
    {
        internal static void Apply(GameObject root)
        {
            if (!root) return;
            Transform[] shields = root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "IT_Shield").ToArray();
            Renderer[] others = root.GetComponentsInChildren<Renderer>(true).Where(r => !shields.Any(s => r.transform.IsChildOf(s))).ToArray();
            foreach (Transform shield in shields)
                foreach (Renderer mine in shield.GetComponentsInChildren<Renderer>(true))
                    if (others.Any(o => o.bounds.Intersects(mine.bounds)))
                    {
                        shield.gameObject.SetActive(false);
                        break;
                    }
        }
    }
}
