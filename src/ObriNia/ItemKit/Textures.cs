/*
 * Loads PNG or gzip-packed DXT textures and PNG icons through Kit.Raw, caching each result,
 * including failures as null. The texture cache key joins the file, the color space and the
 * filter, so one image can be loaded in several ways. Icons have their own cache keyed by file
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ObriNia.ItemKit
{
	// Textures and icons read from the mod, kept once per file.
	internal static class Textures
	{
		private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
		private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

		internal static Texture2D Get(string file, bool linear, string filter)
		{
			if (string.IsNullOrEmpty(file)) return null;
			// For example, "a.png|True|point" and "a.png|False|" are kept as separate textures.
			var key = file + "|" + linear + "|" + filter;
			if (cache.TryGetValue(key, out var texture)) return texture;
			var raw = Kit.Raw(file);
			if (raw == null) { Kit.Warn("the texture " + file + " is not in the mod"); cache[key] = null; return null; }
			// The ".dxt" extension, in any case, picks the packed reader. Any other name is
			// decoded as an image by Unity.
			try { texture = file.EndsWith(".dxt", StringComparison.OrdinalIgnoreCase) ? Dxt(raw, file, linear) : Png(raw, file, linear, filter); }
			catch (Exception e) { Kit.Warn("the texture " + file + " failed: " + e.Message); texture = null; }
			cache[key] = texture;
			return texture;
		}

		private static Texture2D Png(byte[] raw, string file, bool linear, string filter)
		{
			// Point filtering turns off mipmaps and anisotropy. Any other filter value gets
			// mipmaps, trilinear filtering and anisotropy level 4.
			var point = string.Equals(filter, "point", StringComparison.OrdinalIgnoreCase);
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, !point, linear) { name = Kit.Name + " " + file };
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.filterMode = point ? FilterMode.Point : FilterMode.Trilinear;
			texture.anisoLevel = point ? 0 : 4;
			// The false argument keeps the pixels readable on the CPU after loading.
			ImageConversion.LoadImage(texture, raw, false);
			return texture;
		}

		private static Texture2D Dxt(byte[] raw, string file, bool linear)
		{
			using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
			using var r = new BinaryReader(gz);
			if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TDDXT001") throw new InvalidDataException("not a DXT texture");
			// A format value of 1 means DXT1, and any other value means DXT5.
			var format = r.ReadInt32();
			var width = r.ReadInt32();
			var height = r.ReadInt32();
			var mips = r.ReadInt32();
			var data = new MemoryStream();
			// Everything after the 24-byte header is raw block data in the layout the texture
			// format expects, including any mip levels.
			gz.CopyTo(data);
			var texture = new Texture2D(width, height, format == 1 ? TextureFormat.DXT1 : TextureFormat.DXT5, mips > 1, linear) { name = Kit.Name + " " + file };
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.filterMode = FilterMode.Trilinear;
			texture.anisoLevel = 4;
			texture.LoadRawTextureData(data.ToArray());
			// Uploads the data without rebuilding mipmaps and then marks the texture non-readable,
			// which frees the CPU copy.
			texture.Apply(false, true);
			return texture;
		}

		internal static Sprite Icon(string file)
		{
			if (string.IsNullOrEmpty(file)) return null;
			if (icons.TryGetValue(file, out var sprite)) return sprite;
			var raw = Kit.Raw(file);
			if (raw == null) { Kit.Warn("the icon " + file + " is not in the mod"); icons[file] = null; return null; }
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Kit.Name + " " + file };
			ImageConversion.LoadImage(texture, raw);
			// The sprite covers the whole image, with a centered pivot and 100 pixels per unit.
			sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
			icons[file] = sprite;
			return sprite;
		}
	}
}
