/*
 * Builds and caches the materials, fonts and text objects that dress a notice board, all held in
 * static fields for the life of the process. A lit shader (Standard, else Sprites/Default) backs
 * every material: a red pin, one made from an embedded picture, and per-key note materials whose
 * textures are drawn on the GPU from an item sprite over a paper square. Fonts are found lazily
 * among every loaded TMP font asset, preferring names starting with "Valheim-", and are looked up
 * again once those found stop being usable. Text uses those fonts to place a TextMeshPro object
 * under a given parent.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Notes on the board.
    /// </summary>
    internal static class NoticeBoardNotes
    {
        /// <summary>
        /// Pixel width and height of each composed note texture; Compose fills a 5 px border inset
        /// with paper and draws the icon 10 px in, so at 128 the paper square is 118 px and the
        /// icon 108 px.
        /// </summary>
        private const int Size = 128;
        private static Shader _shader;
        private static Material _pin;

        /// <summary>Standard rather than Sprites/Default where it exists, so the
        /// notes are lit like the board they hang on.</summary>
        private static Shader Shader => _shader ??= Shader.Find("Standard") ??
                                                     Shader.Find("Sprites/Default");

        /// <summary>The pin a note hangs from, in plain red.</summary>
        internal static Material PinMaterial()
        {
            // While Shader is null this returns null without caching, so a later call can still
            // build the pin; once built, the same material is returned every time.
            if (_pin != null || Shader == null)
                return _pin;

            _pin = new Material(Shader) { name = "ImmersiveTrader_NotePin", color = new Color(0.62f, 0.07f, 0.05f) };
            // The property check lets the same code run on the fallback shader, which may not have
            // this property.
            if (_pin.HasProperty("_Glossiness"))
                _pin.SetFloat("_Glossiness", 0.6f);

            return _pin;
        }

        // -----------------------------------------------------------------
        // The face strip
        //
        // 2048 x 512, faces 392 x 496 on a 408 px pitch, starting 8 px in
        // from the edge. 0.19140625 is 392 / 2048 exactly.
        // -----------------------------------------------------------------
        private const float AtlasW = 2048f;
        private const float AtlasH = 512f;
        private const float CellW = 392f;
        /// <summary>
        /// CellW / CellH = 392 / 496 ≈ 0.7903226, the SheetAspect value.
        /// </summary>
        private const float CellH = 496f;
        /// <summary>
        /// SheetUv for index 1 gives x = (8 + 408) / 2048 = 0.203125, y = 8 / 512 = 0.015625, width
        /// 0.19140625, height 496 / 512 = 0.96875; indexes 0 to 4 lie inside the strip, and index 5
        /// starts at x = 1.0.
        /// </summary>
        private const float CellPitch = 408f;
        private const float CellPad = 8f;

        /// <summary>Width over height of one face.</summary>
        internal const float SheetAspect = 0.7903226f;

        /// <summary>The uv rect of face <paramref name="index"/>, in sprite
        /// uv terms (bottom-left origin).</summary>
        internal static Rect SheetUv(int index) => new Rect(
            (CellPad + index * CellPitch) / AtlasW,
            CellPad / AtlasH,
            CellW / AtlasW,
            CellH / AtlasH);

        // -----------------------------------------------------------------
        // The picture behind the Hunting Notes button, embedded in the DLL.
        // -----------------------------------------------------------------
        private static Material _huntingNotes;
        /// <summary>
        /// Set before any loading, so the load runs once per process: a null shader or texture
        /// leaves the material null for every later call, with no retry.
        /// </summary>
        private static bool _huntingNotesLoaded;

        internal static Material HuntingNotesMaterial()
        {
            if (_huntingNotesLoaded)
                return _huntingNotes;

            _huntingNotesLoaded = true;

            if (Shader == null)
                return null;

            var texture = EmbeddedAssets.LoadTexture(
                "ImmersiveTrader.Assets.BoardHuntingNotes.png", true,
                FilterMode.Trilinear, TextureWrapMode.Clamp,
                "ImmersiveTrader_BoardHuntingNotes", "Board hunting notes picture missing from the DLL.", true);
            if (texture == null)
                return null;

            // With Standard the colour multiplies the picture, so the 0.7 grey darkens it.
            _huntingNotes = new Material(Shader)
            {
                name = "ImmersiveTrader_BoardHuntingNotes",
                color = new Color(0.7f, 0.7f, 0.7f),
                mainTexture = texture
            };
            if (_huntingNotes.HasProperty("_Glossiness"))
                _huntingNotes.SetFloat("_Glossiness", 0.03f);
            if (_huntingNotes.HasProperty("_Metallic"))
                _huntingNotes.SetFloat("_Metallic", 0f);

            return _huntingNotes;
        }

        // -----------------------------------------------------------------
        // Text on the board
        //
        // Headers use Norse (the bold cut if there is one), the notes use
        // Averia, and the sign face uses the font of the game's own sign.
        // Valheim's own font assets are preferred over any others loaded.
        // -----------------------------------------------------------------
        private static TMP_FontAsset _bodyFont;
        private static TMP_FontAsset _headerFont;
        private static TMP_FontAsset _signFont;
        private static bool _fontsResolved;
        /// <summary>
        /// The -100 start values do not hold back the first pass: _fontsResolved starts false, and
        /// the first skip warning passes the 30 second check because realtimeSinceStartup + 100
        /// exceeds 30.
        /// </summary>
        private static float _fontsResolvedAt = -100f;
        private static float _lastSkipLog = -100f;

        internal static TMP_FontAsset SignFont
        {
            get
            {
                ResolveFonts();
                if (_signFont == null)
                {
                    // Runs on each get while _signFont is null, so an absent scene or prefab only
                    // means a later call tries again; ResolveFonts also clears _signFont when it
                    // looks again.
                    var sign = ZNetScene.instance?.GetPrefab("sign");
                    _signFont = sign == null ? null : sign.GetComponentInChildren<TMP_Text>(true)?.font;
                    if (!Usable(_signFont))
                        _signFont = null;
                    if (_signFont != null)
                        Plugin.Log.LogDebug("Board sign font: " + _signFont.name + ".");
                }

                // No sign to sample: fall back to the header font, then the body font.
                return Usable(_signFont) ? _signFont : Usable(_headerFont) ? _headerFont : _bodyFont;
            }
        }

        /// <summary>
        /// Whether the sign font has every character of <paramref name="text"/>;
        /// true when there is no font at all.
        /// </summary>
        internal static bool SignFontHas(string text)
        {
            var font = SignFont;
            // Characters found through the font's fallbacks count, and missing ones are not added
            // to the atlas.
            return font == null || font.HasCharacters(text, out _, true, false);
        }

        private static void ResolveFonts()
        {
            // Font assets can be unloaded on a scene change. When none of the
            // fonts found before is usable any more, look again, at most once
            // every 5 seconds.
            if (_fontsResolved)
            {
                // Looks again only when both header and body fonts are unusable and 5 seconds have
                // passed: with the last lookup at t = 0, a check at t = 3 returns, one at t = 5.2
                // searches.
                if ((Usable(_headerFont) || Usable(_bodyFont))
                    || Time.realtimeSinceStartup - _fontsResolvedAt < 5f)
                    return;
                Plugin.Log.LogDebug("Board fonts: the ones found before are gone, looking again.");
                _signFont = null;
            }

            _fontsResolved = true;
            _fontsResolvedAt = Time.realtimeSinceStartup;

            // Includes font assets loaded but not used in any scene.
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // OrderBy is stable, so Valheim- fonts come first and each group keeps its found
            // order; every FirstOrDefault below therefore prefers a Valheim- match.
            var fonts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(all, f => Usable(f)),
                f => f.name.StartsWith("Valheim-", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1));
            // Header is a Norse font whose name also has Bold, else any Norse font, else null.
            _headerFont = System.Linq.Enumerable.FirstOrDefault(fonts,
                              f => f.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0
                                && f.name.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? System.Linq.Enumerable.FirstOrDefault(fonts,
                                f => f.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0);
            // Body is an Averia font, else the first usable font of any kind, so it is null only
            // when no font is usable.
            _bodyFont = System.Linq.Enumerable.FirstOrDefault(fonts,
                            f => f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? System.Linq.Enumerable.FirstOrDefault(fonts);
            Plugin.Log.LogDebug($"Board fonts: header={_headerFont?.name ?? "default"}, notes={_bodyFont?.name ?? "default"} "
                                + $"({fonts.Length} usable of {all.Length}).");
        }

        private static bool Usable(TMP_FontAsset font)
        {
            if (font == null)
                return false;

            // On a destroyed font .material and .atlasTexture can throw
            // rather than return null.
            try
            {
                return font.material != null && font.atlasTexture != null;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        internal static void Text(Transform parent, string text, Vector3 position, Vector2 size,
                                  float maxFontSize, bool bold, Color color, bool header = false, bool sign = false)
        {
            ResolveFonts();

            // Sign text takes SignFont; header text takes the header font, falling back to the
            // body font; other text the reverse.
            var font = sign ? SignFont : header ? (Usable(_headerFont) ? _headerFont : _bodyFont)
                                                : (Usable(_bodyFont) ? _bodyFont : _headerFont);

            // No usable font: draw nothing, and say so at most every 30 seconds.
            if (!Usable(font))
            {
                // At most one warning per 30 seconds, however many texts are skipped.
                if (Time.realtimeSinceStartup - _lastSkipLog > 30f)
                {
                    _lastSkipLog = Time.realtimeSinceStartup;
                    Plugin.Log.LogWarning($"Board text not drawn, no usable font "
                                          + $"(header={_headerFont?.name ?? "none"}, notes={_bodyFont?.name ?? "none"}, "
                                          + $"sign={_signFont?.name ?? "none"}): '{text}'");
                }
                return;
            }

            // Inactive while the font is set, so no default-font text shows first.
            var go = new GameObject("Text");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var tm = go.AddComponent<TextMeshPro>();
            tm.font = font;
            go.SetActive(true);

            tm.text = text;
            tm.color = color;
            tm.alignment = TextAlignmentOptions.Center;
            tm.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Auto sizing shrinks the text, down to 0.05, until it fits the size box; Truncate
            // hides what still does not fit.
            tm.enableAutoSizing = true;
            tm.fontSizeMin = 0.05f;
            tm.fontSizeMax = maxFontSize;
            tm.textWrappingMode = TextWrappingModes.Normal;
            tm.overflowMode = TextOverflowModes.Truncate;
            tm.rectTransform.sizeDelta = size;
        }

        // -----------------------------------------------------------------
        // Materials
        // -----------------------------------------------------------------
        private static readonly Color Paper = new Color(0.72f, 0.63f, 0.46f, 1f);
        private static readonly Color PaperEdge = new Color(0.46f, 0.35f, 0.21f, 1f);

        /// <summary>Dark ink colour.</summary>
        internal static readonly Color Ink = new Color(0.16f, 0.10f, 0.05f, 1f);

        /// <summary>
        /// Light cream colour for names carved into the board.
        /// </summary>
        internal static readonly Color Carving = new Color(0.94f, 0.88f, 0.72f, 1f);

        /// <summary>
        /// Keyed only by key: a later call with the same key but another icon gets the first
        /// material. Failed builds are not stored, so they are retried on the next call.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        internal static Material Material(string key, Sprite icon)
        {
            if (Materials.TryGetValue(key, out var cached))
                return cached;

            if (Shader == null)
                return null;

            Texture2D texture = null;
            try
            {
                // A throw while drawing is logged and treated like a null texture.
                texture = Compose(icon);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Notice board note " + key + ": " + e.Message);
            }

            if (texture == null)
                return null;

            var material = new Material(Shader)
            {
                name = "ImmersiveTrader_Note_" + key,
                color = Color.white,
                mainTexture = texture
            };
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.05f);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", 0f);

            return Materials[key] = material;
        }

        private static Texture2D Compose(Sprite icon)
        {
            // The caller's active render target is saved and put back in the finally block, so it
            // is unchanged even if drawing throws.
            var saved = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
            try
            {
                RenderTexture.active = target;
                // Clearing to PaperEdge leaves that colour as the 5 px border around the paper
                // drawn next.
                GL.Clear(true, true, PaperEdge);

                GL.PushMatrix();
                try
                {
                    // Bottom is Size and top is 0, so rects below are pixels measured down from
                    // the top-left.
                    GL.LoadPixelMatrix(0f, Size, Size, 0f);
                    // DrawTexture treats 0.5 grey as its neutral tint, so Paper * 0.5 draws the
                    // white texture in exactly the Paper colour.
                    Graphics.DrawTexture(new Rect(5f, 5f, Size - 10f, Size - 10f),
                                         Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), 0, 0, 0, 0, Paper * 0.5f);

                    if (icon != null)
                    {
                        var rect = icon.textureRect;
                        var atlas = icon.texture;
                        // textureRect is in atlas pixels; a 64 px sprite at (128, 256) in a 1024
                        // px atlas gives uv (0.125, 0.25, 0.0625, 0.0625).
                        var uv = new Rect(rect.x / atlas.width, rect.y / atlas.height,
                                          rect.width / atlas.width, rect.height / atlas.height);
                        // The icon is stretched to a 108 px square whatever its aspect, and drawn
                        // without a tint.
                        Graphics.DrawTexture(new Rect(10f, 10f, Size - 20f, Size - 20f), atlas, uv, 0, 0, 0, 0);
                    }
                }
                finally
                {
                    GL.PopMatrix();
                }

                var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
                {
                    name = "ImmersiveTrader_NoteTexture"
                };
                // Reads from the active target, so it must come before the finally block restores
                // the saved one.
                texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                // Builds the mipmaps the Trilinear filter below samples.
                texture.Apply(true);
                texture.filterMode = FilterMode.Trilinear;

                return texture;
            }
            finally
            {
                RenderTexture.active = saved;
                // The temporary texture is released on every path, including a throw.
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
