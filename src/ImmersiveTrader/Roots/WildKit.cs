/*
 * Loads image files from ObriNia.Dungeons.Models into textures and sprites and keeps each result
 * in a dictionary, so repeated requests return the same object. A missing file is cached as null
 * too, so the lookup is not repeated. Copy duplicates item shared data field by field through
 * reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using ObriNia.Dungeons;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots;

internal static class WildKit
{
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

    internal static Texture2D Texture(string file, bool linear = false)
    {
        // Example key: "rowan_palette.png|False"; the same file loaded as linear and as sRGB gives
        // two textures.
        string key = file + "|" + linear;
        if (textures.TryGetValue(key, out var cached)) return cached;
        byte[] bytes = ObriNia.Dungeons.Models.Raw(file);
        Texture2D texture = null;
        if (bytes != null)
        {
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the image.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = "IT " + file };
            texture.wrapMode = TextureWrapMode.Clamp;
            // Clamp and point filtering keep palette colours from blending at texel edges.
            texture.filterMode = FilterMode.Point;
            texture.anisoLevel = 0;
            ImageConversion.LoadImage(texture, bytes);
        }
        textures[key] = texture;
        return texture;
    }

    internal static Sprite Icon(string file)
    {
        if (icons.TryGetValue(file, out var cached)) return cached;
        byte[] bytes = ObriNia.Dungeons.Models.Raw(file);
        Sprite sprite = null;
        if (bytes != null)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "IT " + file
            };
            ImageConversion.LoadImage(texture, bytes);
            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit.
            sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100);
        }
        icons[file] = sprite;
        return sprite;
    }

    /// <summary>Shallow copy of every field of the shared item data.</summary>
    internal static ItemDrop.ItemData.SharedData Copy(ItemDrop.ItemData.SharedData original)
    {
        var copy = new ItemDrop.ItemData.SharedData();
        // Covers public and private instance fields; reference values such as arrays stay shared
        // with the original.
        foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            field.SetValue(copy, field.GetValue(original));
        return copy;
    }
}
