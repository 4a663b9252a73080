/*
 * Builds one inventory item per companion kind and draws its two icons. Register runs Add once for
 * each kind. Add clones the donor's trophy item, rewrites its shared data and gives it a plain and
 * an active icon, and the item's variant picks between them: PackItem sets 1 while the companion
 * is out and 0 when it is back. Icon composes each picture in a 64×64 pixel buffer. It uses the
 * trophy copied through a render texture by Read, images loaded by Embedded and, for saddled
 * kinds, the saddle's icon, blending each one in with Stamp.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

using Host = ObriNia.Dungeons.Host;

namespace ObriNia.Pack
{
    internal static class PackItems
    {
        /// <summary>
        /// Set on the first call so that later calls register nothing a second time.
        /// </summary>
        private static bool done;

        internal static void Register()
        {
            if (done)
                return;
            done = true;
            int made = 0;
            // A failure in one kind is logged and the remaining kinds are still made; the final
            // count includes only the successes.
            foreach (PackKind kind in PackKind.All)
                try
                {
                    Add(kind);
                    made++;
                }
                catch (Exception error)
                {
                    Host.Log.LogError("[juki] the item " + kind.Item + " was not made: " + error);
                }
            Host.Log.LogInfo("[juki] registered " + made + " items.");
        }

        // The item is a copy of the donor's trophy, with its own icons, name and description.
        private static void Add(PackKind kind)
        {
            // The donor prefab supplies the run speed shown in the description. A missing donor
            // throws, and Register catches the error.
            GameObject donor = PrefabManager.Instance.GetPrefab(kind.Donor);
            if (donor == null)
                throw new InvalidOperationException("the game's " + kind.Donor + " is missing");

            // The item clones the trophy named after the donor, for example TrophyBoar for the
            // boar kind.
            CustomItem custom = new CustomItem(kind.Item, "Trophy" + kind.Donor);
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            Sprite picture = shared.m_icons != null && shared.m_icons.Length != 0 ? shared.m_icons[0] : null;
            Sprite plain = Icon(kind, picture, false);
            Sprite active = Icon(kind, picture, true);
            float speed = donor.GetComponent<Character>().m_runSpeed;
            shared.m_name = kind.Title;
            // The $ tokens are localised by the game. For the boar kind the lines give the boar's
            // run speed, carry 200 and slots 4 (2x2).
            shared.m_description = "$td_juki_speed: " + speed.ToString("0.#", CultureInfo.InvariantCulture)
                + "\n$td_juki_carry: " + kind.Capacity.ToString("0", CultureInfo.InvariantCulture)
                + "\n$td_juki_slots: " + (kind.Width * kind.Height) + " (" + kind.Width + "x" + kind.Height + ")"
                + "\n\n$td_juki_summonhint";
            // Index 0 is the plain icon and index 1 the active one; with two variants, the item's
            // m_variant chooses between them.
            shared.m_icons = new[] { plain, active };
            shared.m_variants = 2;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 1;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_equipDuration = 0;
            shared.m_value = 0;

            // The copied model's "attach" child is renamed.
            Transform attach = custom.ItemPrefab.transform.Find("attach");
            if (attach != null)
                attach.name = "juki_model";
            // A refusal throws, so Register logs the kind as not made.
            if (!ItemManager.Instance.AddItem(custom))
                throw new InvalidOperationException("Jotunn refused the item");
        }

        private static Texture2D Embedded(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ImmersiveTrader.Dungeons.assets." + name + ".png"))
            {
                // A missing resource throws, and through Icon or Register that is logged for the
                // kind.
                if (stream == null)
                    throw new InvalidOperationException("no embedded " + name + ".png");
                MemoryStream data = new MemoryStream();
                stream.CopyTo(data);
                // The 2×2 size is a placeholder; LoadImage replaces it with the PNG's own size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                texture.wrapMode = TextureWrapMode.Clamp;
                ImageConversion.LoadImage(texture, data.ToArray(), false);
                return texture;
            }
        }

        /// <summary>
        /// Wraps a whole embedded image as a sprite with its pivot at the centre, at 100 pixels per
        /// unit.
        /// </summary>
        internal static Sprite Picture(string name)
        {
            Texture2D texture = Embedded(name);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100);
        }

        // A 64x64 icon: the trophy picture, greyed and darkened for the active variant, with
        // the saddle, the crates and, when active, a tick stamped in the corners. Without a
        // graphics device nothing is stamped.
        private static Sprite Icon(PackKind kind, Sprite trophy, bool active)
        {
            // A new Color array starts fully transparent, so any pixel not stamped stays clear.
            Color[] pixels = new Color[64 * 64];
            bool drew = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (drew)
                try
                {
                    // The trophy fills the whole square. If reading it fails, the error is logged
                    // and the icon is built without it.
                    Stamp(pixels, 64, Read(trophy), 0, 0, 64, false, false);
                }
                catch (Exception error)
                {
                    Host.Log.LogError("[juki] the trophy picture of " + kind.Donor
                        + " could not be read: " + error.Message);
                }
            // Greying happens before the overlays, so only the trophy is darkened.
            if (active)
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color source = pixels[i];
                    // Luminance uses the weights 0.3, 0.59 and 0.11; each channel then moves 70%
                    // towards grey and is dimmed by a quarter, with alpha kept. Pure red (1,0,0)
                    // gives grey 0.3 and ends as about (0.38, 0.16, 0.16).
                    float grey = source.r * 0.3f + source.g * 0.59f + source.b * 0.11f;
                    pixels[i] = new Color(Mathf.Lerp(source.r, grey, 0.7f) * 0.75f,
                        Mathf.Lerp(source.g, grey, 0.7f) * 0.75f,
                        Mathf.Lerp(source.b, grey, 0.7f) * 0.75f, source.a);
                }
            if (drew)
            {
                // The side of each overlay in pixels: the saddle and the tick use it, and the
                // crates use two pixels more.
                int size = 28;
                if (kind.Saddle)
                {
                    GameObject saddle = PrefabManager.Instance.GetPrefab("Saddle" + kind.Donor);
                    ItemDrop saddleItem = saddle != null ? saddle.GetComponent<ItemDrop>() : null;
                    Sprite picture = saddleItem != null && saddleItem.m_itemData.m_shared.m_icons.Length != 0
                        ? saddleItem.m_itemData.m_shared.m_icons[0] : null;
                    // The saddle goes in the top right corner, from 36,36 with side 28, untrimmed.
                    if (picture != null)
                        Stamp(pixels, 64, Read(picture), 64 - size, 64 - size, size, false, false);
                    else
                        Host.Log.LogWarning("[juki] no saddle picture for " + kind.Donor);
                }
                // The crates take a 30-pixel square starting at x 34 on the bottom row. They are
                // trimmed and pushed to the right edge, so they sit in the lower right corner.
                Stamp(pixels, 64, Embedded("juki_crates"), 64 - size - 2, 0, size + 2, true, true);
                if (active)
                    // A tick in the lower left corner while the companion is out.
                    Stamp(pixels, 64, Embedded("juki_check"), 0, 0, size, true, false);
            }
            // These pixels become the final texture; its name gains _out for the active icon.
            Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { name = kind.Item + (active ? "_out" : "") };
            icon.wrapMode = TextureWrapMode.Clamp;
            icon.SetPixels(pixels);
            icon.Apply();
            return Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100);
        }

        private static Texture2D Read(Sprite sprite)
        {
            // The sprite's texture may not be readable from script, so it is blitted to a
            // temporary render texture and only the sprite's rectangle is read back from there.
            Texture2D original = sprite.texture;
            RenderTexture target = RenderTexture.GetTemporary(original.width, original.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(original, target);
            RenderTexture.active = target;
            Rect rect = sprite.textureRect;
            Texture2D copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            copy.wrapMode = TextureWrapMode.Clamp;
            copy.ReadPixels(rect, 0, 0);
            copy.Apply();
            // The previous render target is restored and the temporary one released before
            // returning.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            return copy;
        }

        // Blends a texture onto the pixels in a square of the given side, optionally cropped
        // to its opaque part and then kept to the right edge; each pixel averages 16 samples.
        private static void Stamp(Color[] pixels, int size, Texture2D stamp, int left, int bottom, int side,
            bool trim, bool right)
        {
            // Without trimming, the whole texture fills a side × side square.
            float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
            int width = side, height = side;
            if (trim)
            {
                Color[] raw = stamp.GetPixels();
                int minX = stamp.width, minY = stamp.height, maxX = -1, maxY = -1;
                for (int row = 0; row < stamp.height; row++)
                    for (int column = 0; column < stamp.width; column++)
                        if (raw[row * stamp.width + column].a > 0.04f)
                        {
                            minX = Mathf.Min(minX, column);
                            minY = Mathf.Min(minY, row);
                            maxX = Mathf.Max(maxX, column);
                            maxY = Mathf.Max(maxY, row);
                        }
                // A fully transparent texture leaves maxX at -1 and is stamped untrimmed.
                if (maxX >= 0)
                {
                    u0 = (float)minX / stamp.width;
                    u1 = (maxX + 1f) / stamp.width;
                    v0 = (float)minY / stamp.height;
                    v1 = (maxY + 1f) / stamp.height;
                    // The longer side of the box is scaled to side. A 20×40 box with side 30 gives
                    // fit 0.75, width 15 and height 30, and with right set, left moves by 15.
                    float fit = side / (float)Mathf.Max(maxX - minX + 1, maxY - minY + 1);
                    width = Mathf.Max(1, Mathf.RoundToInt((maxX - minX + 1) * fit));
                    height = Mathf.Max(1, Mathf.RoundToInt((maxY - minY + 1) * fit));
                    if (right)
                        left += side - width;
                }
            }
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    float red = 0, green = 0, blue = 0, total = 0;
                    // Samples a 4×4 grid of points inside the pixel. Colours are weighted by their
                    // alpha, so transparent samples add nothing, and the coverage is the mean
                    // alpha.
                    for (int sample = 0; sample < 16; sample++)
                    {
                        Color value = stamp.GetPixelBilinear(
                            Mathf.Lerp(u0, u1, (column + (sample % 4 + .5f) / 4) / width),
                            Mathf.Lerp(v0, v1, (row + (sample / 4 + .5f) / 4) / height));
                        red += value.r * value.a;
                        green += value.g * value.a;
                        blue += value.b * value.a;
                        total += value.a;
                    }
                    if (total <= 0)
                        continue;
                    Color test = new Color(red / total, green / total, blue / total, total / 16);
                    // Rows count up from the bottom of the buffer. The square must fit inside the
                    // buffer, or the index runs out of range.
                    int index = (bottom + row) * size + left + column;
                    Color backdrop = pixels[index];
                    // Blends the stamp over what is already there: the combined alpha is the
                    // stamp's plus the backdrop's share left uncovered, and each colour is
                    // weighted by its share of that alpha.
                    float alpha = test.a + backdrop.a * (1 - test.a);
                    if (alpha <= 0)
                        continue;
                    Color stacked = new Color(test.r, test.g, test.b) * (test.a / alpha)
                        + new Color(backdrop.r, backdrop.g, backdrop.b) * (backdrop.a * (1 - test.a) / alpha);
                    stacked.a = alpha;
                    pixels[index] = stacked;
                }
        }
    }
}
