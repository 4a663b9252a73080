// Stand-in for Unity's Texture/Texture2D/RenderTexture, Sprite, ImageConversion (UnityEngine.CoreModule/ImageConversionModule):
// textures hold their pixels; PNGs are written for real; loading reads the PNG's size and fills blank pixels.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Fixed to true, while Unity reports false for textures imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
    }

    public partial class Texture2D
    {
        Color32[] m_pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reinitialize(width, height, textureFormat, mipChain); }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) { Reinitialize(width, height, textureFormat, mipCount > 1); }
        public bool Reinitialize(int width, int height) { return Reinitialize(width, height, format, true); }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); this.format = format;
            m_pixels = Enumerable.Repeat(new Color32(205, 205, 205, 255), this.width * this.height).ToArray();
            return true;
        }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }

        static Texture2D s_white, s_black, s_normal, s_gray;
        static Texture2D Fill(ref Texture2D t, string n, Color c) { if (!t) { t = new Texture2D(4, 4) { name = n, hideFlags = HideFlags.DontUnloadUnusedAsset }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); } return t; }
        public static Texture2D whiteTexture => Fill(ref s_white, "UnityWhite", Color.white);
        public static Texture2D normalTexture => Fill(ref s_normal, "UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));

        public Color GetPixel(int x, int y) { return m_pixels[Index(x, y)]; }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f; int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public Color[] GetPixels() { return m_pixels.Select(c => (Color)c).ToArray(); }
        /// <summary>
        /// The mip level is ignored because this stub keeps a single level, while Unity returns the
        /// pixels of the requested mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) { return GetPixels(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() { return (Color32[])m_pixels.Clone(); }
        public Color32[] GetPixels32(int miplevel) { return GetPixels32(); }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, width, height, colors); }
        public void SetPixels(Color[] colors, int miplevel) { SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) if (j * blockWidth + i < colors.Length) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) { SetPixels(x, y, blockWidth, blockHeight, colors); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors, int miplevel) { SetPixels32(colors); }
        /// <summary>
        /// Does nothing here, since no GPU copy exists, while Unity uploads the changed pixels to
        /// the GPU and can rebuild the mipmaps.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Empty in this stub, so format is never changed, while Unity converts the texture to a
        /// compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        /// <summary>
        /// Nothing is rendered here, so every pixel of the rectangle gets the active
        /// RenderTexture's m_clear colour, or black when none is active, rather than the real
        /// rendered contents Unity would read back.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt != null ? rt.m_clear : Color.black);
        }
        public void LoadRawTextureData(byte[] data)
        {
            // Only RGBA32 data is copied, four bytes per pixel in order and stopping at the
            // shorter of the two buffers; for any other format nothing happens, whereas Unity
            // loads raw data for every format.
            if (format == TextureFormat.RGBA32) for (int i = 0; i < m_pixels.Length && i * 4 + 3 < data.Length; i++) m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public byte[] EncodeToPNG() { return ImageConversion.EncodeToPNG(this); }
        public bool LoadImage(byte[] data) { return ImageConversion.LoadImage(this, data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable) { return ImageConversion.LoadImage(this, data, markNonReadable); }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        /// <summary>
        /// Unlike Unity, no pixels are decoded. A PNG is accepted only when it is 1 to 16384 pixels
        /// on each side; its width and height come from the big-endian fields at bytes 16 to 23,
        /// and every pixel becomes opaque white. Data starting 0xFF 0xD8 always gives a blank 8x8
        /// RGB24 texture whatever its real size.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
                tex.Reinitialize(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), w * h).ToArray());
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8) { tex.Reinitialize(8, 8, TextureFormat.RGB24, false); return true; }
            return false;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height; var px = tex.GetPixels32();
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y), o = y * (w * 4 + 1);
                for (int x = 0; x < w; x++) { var c = px[row * w + x]; raw[o + 1 + x * 4] = c.r; raw[o + 2 + x * 4] = c.g; raw[o + 3 + x * 4] = c.b; raw[o + 4 + x * 4] = c.a; }
            }
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13]; BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0; foreach (var by in raw) { a = (a + by) % 65521; b = (b + a) % 65521; }
            var ad = new byte[4]; BE(ad, 0, b << 16 | a); z.Write(ad, 0, 4);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint[] s_crc;
        static void Chunk(Stream s, string type, byte[] data)
        {
            if (s_crc == null) { s_crc = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; s_crc[n] = c; } }
            var len = new byte[4]; BE(len, 0, (uint)data.Length); s.Write(len, 0, 4);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(td, 0, td.Length);
            uint crc = 0xFFFFFFFF; foreach (var by in td) crc = s_crc[(crc ^ by) & 0xFF] ^ (crc >> 8);
            var cb = new byte[4]; BE(cb, 0, crc ^ 0xFFFFFFFF); s.Write(cb, 0, 4);
        }
    }

    public partial class RenderTexture
    {
        internal Color m_clear = Color.black;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        /// <summary>
        /// Always allocates a new texture, while Unity hands out textures from a reusable pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return new RenderTexture(width, height, depthBuffer, format); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture(width, height, depthBuffer, format); }
        /// <summary>
        /// Frees the texture immediately and clears active when it pointed here, rather than
        /// returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) { if (active == temp) active = null; DestroyNow(temp); } }
        /// <summary>
        /// Both report success without allocating anything, and Release does nothing, while Unity
        /// creates and frees the GPU resources.
        /// </summary>
        public bool Create() { return true; }
        public bool IsCreated() { return true; }
        public void Release() { }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }
}
