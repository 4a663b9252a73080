using UnityEngine;

namespace ObriNia.Crafting
{
    internal static class Icons
    {
        /// <summary>
        /// A readable texture of the sprite's texture.
        /// </summary>
        private static Texture2D Readable(Texture source)
        {
            // Blitting into a render texture and reading it back copies the pixels even when the
            // source is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            copy.Apply();
            // The active render texture is restored so other rendering is not left on this one.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// <summary>
        /// A grey copy of the icon: its own pixels as brightness, lifted so the darkest of them
        /// still reads on a dark screen, and light enough to take any tint.
        /// </summary>
        internal static Sprite WhiteOf(Sprite source)
        {
            if (source == null) return null;
            Rect rect = source.textureRect;
            // Only the sprite's own rect is read, so atlas sprites give just their icon.
            int x = (int)rect.x, y = (int)rect.y, w = (int)rect.width, h = (int)rect.height;
            // The texture may not be readable, but it can be read through a copy of itself.
            Texture2D copy = Readable(source.texture);
            Color[] pixels = copy.GetPixels(x, y, w, h);
            Object.Destroy(copy);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // Brightness lifted to at least half, keeping the differences between pixels.
                float v = Mathf.Clamp01(0.5f + 0.6f * (0.299f * c.r + 0.587f * c.g + 0.114f * c.b));
                pixels[i] = new Color(v, v, v, c.a);
            }
            Texture2D white = new Texture2D(w, h, TextureFormat.RGBA32, false);
            white.filterMode = FilterMode.Bilinear;
            // Texture and sprite are neither saved nor unloaded with the scene, so the caller must
            // keep or destroy them.
            white.hideFlags = HideFlags.HideAndDontSave;
            white.SetPixels(pixels);
            white.Apply();
            Sprite sprite = Sprite.Create(white, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
