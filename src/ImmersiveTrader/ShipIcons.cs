/*
 * Builds a sprite for each ship upgrade and keeps it in a static cache keyed by part, variant,
 * level and seller biome. Lanterns copy the first icon of the vanilla lantern prefab, looked up
 * through Jotunn's PrefabManager and then ObjectDB, and get their level stamped by
 * ShipScrollPainter.CornerNumeral. Every other part repaints cell 8 of the scroll atlas through
 * ShipScrollPainter.Paint. Both paths convert between Unity Color arrays and the flat float arrays
 * the painter uses, and any exception while drawing is logged and returned as null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    /// Icons for ship upgrade scrolls: a painted cell of the scroll atlas, or, for a
    /// lantern, the vanilla item icon with the level stamped on it.
    internal static class ShipIcons
    {
        /// <summary>
        /// Atlas column that Draw copies: 8 * 128 gives pixel x 1024, which is why Draw needs the
        /// atlas at least 1152 (9 * 128) pixels wide.
        /// </summary>
        private const int BaseCell = 8;

        internal static readonly Color Green = new Color(0.31f, 0.62f, 0.30f);
        internal static readonly Color Yellow = new Color(0.85f, 0.68f, 0.16f);
        internal static readonly Color Red = new Color(0.74f, 0.26f, 0.22f);
        internal static readonly Color Amber = new Color(0.90f, 0.58f, 0.18f);

        /// <summary>
        /// Non-lantern parts take the BiomeColors entry at the seller biome's position in Biomes. A
        /// biome missing from Biomes gives an IndexOf of -1, which is clamped to entry 0.
        /// </summary>
        internal static Color ColourOf(ShipUpgrade u)
        {
            if (u.Part != ShipPart.Lantern)
                return ShipUpgrades.BiomeColors[Math.Max(0,
                    Array.IndexOf(ShipUpgrades.Biomes, ShipUpgrades.SellerBiome(u)))];
            return Amber;
        }

        private static int BiomeOf(ShipUpgrade u) =>
            Math.Max(0, Array.IndexOf(ShipUpgrades.Biomes, ShipUpgrades.SellerBiome(u)));

        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>();

        internal static Sprite Of(ShipUpgrade u)
        {
            // Lanterns leave the biome out of the key, so one lantern sprite serves every seller
            // biome, while other parts get one sprite per biome.
            string k = u.Part + "|" + u.Variant + "|" + u.Level + "|"
                + (u.Part == ShipPart.Lantern ? "" : ShipUpgrades.SellerBiome(u));
            // Unity's overloaded == makes a destroyed sprite compare equal to null, so such an
            // entry is rebuilt and overwritten.
            if (Cache.TryGetValue(k, out Sprite cached) && cached != null) return cached;
            try
            {
                Sprite made = u.Part == ShipPart.Lantern
                    ? LanternIcon(u.Variant, u.Level) : Draw(u);
                // Null results and thrown errors are not cached, so the next call for the same key
                // tries again.
                if (made != null) Cache[k] = made;
                return made;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Ship scroll icon {k} could not be drawn: {e.Message}");
                return null;
            }
        }

        private static Sprite LanternIcon(string variant, int level)
        {
            string prefab = ShipUpgrades.VanillaLantern(variant);
            var pm = Jotunn.Managers.PrefabManager.Instance;
            GameObject go = pm != null ? pm.GetPrefab(prefab) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(prefab);
            Sprite[] icons = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
            if (icons == null || icons.Length == 0 || icons[0] == null) return null;
            Sprite src = icons[0];
            Rect r = src.textureRect;
            int w = (int)r.width, h = (int)r.height;

            // The atlas is not readable: copy through a render target, then cut the one icon.
            RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height,
                0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from RenderTexture.active, so the blitted target is made active
            // only for the read. The previous target is then restored and the temporary one
            // released.
            var prev = RenderTexture.active;
            Graphics.Blit(src.texture, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // textureRect is the sprite's pixel rectangle inside its atlas, so only that w by h
            // region is copied, to the new texture's origin.
            tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            // Stamp the level number into the sprite's corner.
            Color[] px = tex.GetPixels();
            // CornerNumeral takes four floats per pixel in GetPixels order at width w; for
            // example, pixel 2 occupies rgba[8] to rgba[11].
            var rgba = new float[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            { rgba[i * 4] = px[i].r; rgba[i * 4 + 1] = px[i].g; rgba[i * 4 + 2] = px[i].b; rgba[i * 4 + 3] = px[i].a; }
            ShipScrollPainter.CornerNumeral(rgba, w, h, level);
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            tex.SetPixels(px);
            tex.Apply();

            // Never destroyed: a sprite torn down while a held result still shows blanks the page.
            tex.name = $"IT_ShipLantern_{variant}{level}";
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            s.name = tex.name;
            s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        private static Sprite Draw(ShipUpgrade u)
        {
            Texture2D src = EnhancementScrollItems.Atlas();
            if (src == null || src.width < 1152 || src.height < 128) return null;

            // Reads the 128-pixel square at x 1024 on the atlas's bottom row, since Unity counts y
            // from the bottom. GetPixels needs a readable texture, and any throw lands in the
            // catch in Of.
            Color[] cell = src.GetPixels(BaseCell * 128, 0, 128, 128);
            var mem = new float[cell.Length * 4];
            for (int i = 0; i < cell.Length; i++)
            { mem[i * 4] = cell[i].r; mem[i * 4 + 1] = cell[i].g; mem[i * 4 + 2] = cell[i].b; mem[i * 4 + 3] = cell[i].a; }

            // Sail maps to 0, Oars to 1, Hull to 2, and any other part to 3.
            int kind = u.Part == ShipPart.Sail ? 0
                : u.Part == ShipPart.Oars ? 1
                : u.Part == ShipPart.Hull ? 2 : 3;
            float[] icon = ShipScrollPainter.Paint(mem, kind, u.Level, BiomeOf(u), true);

            var px = new Color[cell.Length];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color(icon[i * 4], icon[i * 4 + 1], icon[i * 4 + 2], icon[i * 4 + 3]);
            // Mipmapped with trilinear filtering; Apply(true) rebuilds the mip levels from the
            // painted pixels.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = $"IT_ShipScroll_{u.Part}{u.Variant}{u.Level}",
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels(px);
            tex.Apply(true);
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            s.name = tex.name;
            s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return s;
        }
    }
}
