using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// The marks a downed quest creature leaves where it dies: a pool of blood stains
    /// draped over the ground around it, with a faint red light at its heart.
    ///
    /// The stain is read out of the game's own blood-stain prefab. Its texture is
    /// thresholded, spread and blurred into a soaked pool with a brighter rim. If the
    /// game's stain cannot be read, a plain blot is drawn instead.
    /// </summary>
    internal static class QuestBlood
    {
        internal const string StainName = "paw";
        internal const string GlowName = "blood glow";
        // The game's blood-stain prefab, by asset id.
        private const string Source = "b91998cc76519e446900c031cbc88144";
        /// <summary>
        /// Stain pixels are kept at this size whether read from the game or drawn as the fallback
        /// blot, and Picture indexes them as Core by Core.
        /// </summary>
        private const int Core = 256;       // the stain read out of the sheet
        private const int Pad = 40;
        /// <summary>
        /// Core plus Pad on each side, 256 + 2 * 40 = 336, so the halo and rim can spread past the
        /// stain without being cut off at the sheet's edge.
        /// </summary>
        private const int Full = 336;       // the stain plus its padding on each side
        private const int Grid = 8;         // cells per side of a stain's mesh
        private static Material material;

        internal static void Lay(GameObject root)
        {
            Material stain = Material();
            // Without a material nothing is laid, neither stains nor light.
            if (!stain)
            {
                return;
            }
            Vector3 at = root.transform.position;
            // Seeded by position, so the same spot always gets the same pool.
            System.Random random = new System.Random((Mathf.RoundToInt(at.x) * 73856093) ^ (Mathf.RoundToInt(at.z) * 19349663));
            // One turn for the whole mark.
            Quaternion turn = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);

            foreach (Vector3 spot in Spots)
            {
                Vector3 position = at + turn * new Vector3(spot.x, 0f, spot.y);
                // The small lift keeps the stain from flickering against the ground it lies on.
                position.y = Height(position, at.y) + 0.03f;
                GameObject blot = new GameObject(StainName);
                blot.transform.SetParent(root.transform, false);
                blot.transform.position = position;
                // The mesh is scaled by Full / 256 so the stain part of the padded sheet keeps the
                // spot's size; the centre spot of 1.25 becomes 1.25 * 336 / 256 = 1.64 m across.
                blot.AddComponent<MeshFilter>().sharedMesh = Mesh(position, spot.z * Full / 256f, (float)random.NextDouble() * 360f, at.y);
                MeshRenderer renderer = blot.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = stain;
                // A stain neither casts nor receives shadows.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // One small red point light at the heart of the mark, without shadows.
            GameObject glow = new GameObject(GlowName);
            glow.transform.SetParent(root.transform, false);
            glow.transform.position = new Vector3(at.x, Height(at, at.y) + 0.4f, at.z);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.1f, 0.07f);
            light.range = 3.5f;
            light.intensity = 0.8f;
            light.shadows = LightShadows.None;
        }

        internal static void Remove(GameObject root)
        {
            if (!root)
            {
                return;
            }
            List<GameObject> doomed = new List<GameObject>();
            foreach (Transform child in root.transform)
            {
                // Remove finds the marks only by these two names, so any other child given one of
                // them would be destroyed with the marks.
                if (child.name == StainName || child.name == GlowName)
                {
                    doomed.Add(child.gameObject);
                }
            }
            // Destruction is collected first and done afterwards so the transform's children are
            // not changed while they are being walked.
            foreach (GameObject child in doomed)
            {
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>The ground under a point, never more than 3 m below the fallback.</summary>
        private static float Height(Vector3 position, float fallback)
        {
            if (ZoneSystem.instance == null)
            {
                return fallback;
            }
            // The floor of fallback minus 3 m keeps a stain from dropping far below the body when
            // the ground lookup returns a much lower surface.
            return Mathf.Max(QuestGroundRing.OnTop(position.x, position.z), fallback - 3f);
        }

        /// <summary>
        /// A square of blood centred on the spot, turned about the vertical axis only,
        /// split into a grid whose every vertex is laid onto the ground under it.
        /// </summary>
        private static Mesh Mesh(Vector3 at, float size, float yaw, float fallback)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            Vector3[] vertices = new Vector3[(Grid + 1) * (Grid + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int row = 0; row <= Grid; row++)
            {
                for (int column = 0; column <= Grid; column++)
                {
                    int index = row * (Grid + 1) + column;
                    float u = column / (float)Grid;
                    float v = row / (float)Grid;
                    Vector3 point = at + turn * new Vector3((u - 0.5f) * size, 0f, (v - 0.5f) * size);
                    // Each vertex is laid on the ground separately so the stain follows slopes
                    // instead of floating over or cutting into them.
                    point.y = Height(point, fallback) + 0.03f;
                    // Vertices are stored relative to the spot because the mesh is drawn at the
                    // blot's own position.
                    vertices[index] = point - at;
                    uvs[index] = new Vector2(u, v);
                }
            }

            int[] triangles = new int[Grid * Grid * 6];
            int next = 0;
            for (int row = 0; row < Grid; row++)
            {
                for (int column = 0; column < Grid; column++)
                {
                    int corner = row * (Grid + 1) + column;
                    triangles[next++] = corner;
                    // Two triangles per cell, both wound the same way, so every cell faces the
                    // same side.
                    triangles[next++] = corner + Grid + 1;
                    triangles[next++] = corner + 1;
                    triangles[next++] = corner + 1;
                    triangles[next++] = corner + Grid + 1;
                    triangles[next++] = corner + Grid + 2;
                }
            }

            Mesh mesh = new Mesh { vertices = vertices, uv = uvs, triangles = triangles };
            Color[] colors = new Color[vertices.Length];
            for (int index = 0; index < colors.Length; index++)
            {
                // The vertex colours are plain white, so the sprite shader shows the texture
                // unchanged.
                colors[index] = Color.white;
            }
            mesh.colors = colors;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The pool's material: the game's blood stain reworked into a soaked pool,
        /// drawn with the sprite shader.
        /// </summary>
        private static Material Material()
        {
            // The material is built once and shared by every pool; a failed build is left null and
            // tried again on the next call.
            if (material)
            {
                return material;
            }
            try
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader)
                {
                    return null;
                }
                material = new Material(shader) { mainTexture = Picture(GameStain()) };
            }
            catch (Exception exception)
            {
                Plugin.Instance.LoggerGarden($"Quest blood: {exception.Message}");
            }
            return material;
        }

        /// <summary>The game's blood stain at Core size, or a plain blot if it cannot be read.</summary>
        private static Color[] GameStain()
        {
            try
            {
                if (AssetID.TryParse(Source, out AssetID id))
                {
                    SoftReference<GameObject> reference = new SoftReference<GameObject>(id);
                    reference.Load();
                    GameObject prefab = reference.Asset;
                    MeshRenderer renderer = prefab ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                    Texture texture = renderer != null && renderer.sharedMaterial ? renderer.sharedMaterial.mainTexture : null;
                    if (texture)
                    {
                        return Read(texture);
                    }
                }
                Plugin.Instance.LoggerGarden("Quest blood: the game's blood stain was not found; a plain blot is drawn instead.");
            }
            catch (Exception exception)
            {
                Plugin.Instance.LoggerGarden($"Quest blood: the game's blood stain could not be read ({exception.Message}); a plain blot is drawn instead.");
            }

            Color[] blot = new Color[Core * Core];
            for (int row = 0; row < Core; row++)
            {
                for (int column = 0; column < Core; column++)
                {
                    // Distance is measured from the sheet's centre and scaled so alpha fades to
                    // zero near 107.5 pixels out; noise of up to about 0.8 makes the edge ragged.
                    float distance = Vector2.Distance(new Vector2(column, row), new Vector2(128f, 128f)) / 107.52f;
                    float noise = Mathf.PerlinNoise(column * 0.05f, row * 0.05f) - 0.5f;
                    blot[row * Core + column] = new Color(0.4f, 0.02f, 0.02f, Mathf.Clamp01((1f - distance) * 3f + noise * 1.6f));
                }
            }
            return blot;
        }

        /// <summary>Copies a texture, readable or not, into Core by Core pixels.</summary>
        private static Color[] Read(Texture source)
        {
            // Blitting into a render texture and reading it back works even when the source
            // texture cannot be read directly, and also scales it to Core by Core.
            RenderTexture target = RenderTexture.GetTemporary(Core, Core, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                Texture2D copy = new Texture2D(Core, Core, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, Core, Core), 0, 0);
                copy.Apply();
                Color[] pixels = copy.GetPixels();
                UnityEngine.Object.Destroy(copy);
                return pixels;
            }
            finally
            {
                // The active render texture is restored and the temporary one released even if the
                // copy throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Turns the stain into the pool's texture: the stain itself in the middle of a
        /// padded sheet, a brighter rim around its solid shape, and a soft soaked halo
        /// beneath both.
        /// </summary>
        private static Texture2D Picture(Color[] stain)
        {
            float[] alpha = new float[Full * Full];
            Color[] tint = new Color[Full * Full];
            for (int row = 0; row < Core; row++)
            {
                for (int column = 0; column < Core; column++)
                {
                    // Each stain pixel lands Pad pixels in from the top and left of the padded
                    // sheet; the padding itself starts fully clear.
                    int index = (row + Pad) * Full + column + Pad;
                    Color pixel = stain[row * Core + column];
                    alpha[index] = pixel.a;
                    tint[index] = new Color(pixel.r * 0.95f, pixel.g * 0.95f, pixel.b * 0.95f, 1f);
                }
            }

            float[] solid = new float[alpha.Length];
            for (int index = 0; index < alpha.Length; index++)
            {
                // Thresholding, blurring and thresholding again rounds off the solid shape and
                // drops small specks before the rim is traced.
                solid[index] = alpha[index] > 0.28f ? 1f : 0f;
            }
            solid = Blur(solid, 3);
            for (int index = 0; index < solid.Length; index++)
            {
                solid[index] = solid[index] > 0.27f ? 1f : 0f;
            }
            float[] spread = Grow(solid, 3);
            float[] rim = new float[alpha.Length];
            for (int index = 0; index < rim.Length; index++)
            {
                // The rim is the band gained by growing the solid shape 3 pixels, so it sits just
                // outside the stain.
                rim[index] = Mathf.Clamp01(spread[index] - solid[index]);
            }
            rim = Blur(rim, 1);
            float[] halo = Blur(spread, 16);
            float[] rimHalo = Blur(rim, 5);

            Color[] pixels = new Color[alpha.Length];
            Color rimColour = new Color(1f, 0.19f, 0.14f);
            Color soakColour = new Color(0.82f, 0.06f, 0.03f);
            for (int index = 0; index < pixels.Length; index++)
            {
                Color colour = soakColour;
                // The soaked halo under everything is built from the wide blur of the grown shape
                // plus a softer blur of the rim.
                float cover = Mathf.Clamp01(halo[index] * 0.45f + rimHalo[index] * 0.6f);
                // Layers go from the bottom up: halo, then the stain, then the rim on top.
                Over(ref colour, ref cover, tint[index], alpha[index]);
                Over(ref colour, ref cover, rimColour, Mathf.Clamp01(rim[index] * 1.4f));
                pixels[index] = new Color(colour.r, colour.g, colour.b, cover);
            }

            Texture2D texture = new Texture2D(Full, Full, TextureFormat.RGBA32, true);
            // Clamping stops the sheet's edge pixels from wrapping around onto the opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>Lays a colour over another, the way alpha blending does.</summary>
        private static void Over(ref Color under, ref float underAlpha, Color top, float topAlpha)
        {
            float combined = topAlpha + underAlpha * (1f - topAlpha);
            // With nothing on either layer the colour is left as it was, avoiding a divide by near
            // zero.
            if (combined > 0.0001f)
            {
                float share = topAlpha / combined;
                under = new Color(Mathf.Lerp(under.r, top.r, share), Mathf.Lerp(under.g, top.g, share), Mathf.Lerp(under.b, top.b, share));
            }
            underAlpha = combined;
        }

        /// <summary>Three rounds of a box blur across and down a Full by Full field.</summary>
        private static float[] Blur(float[] from, int radius)
        {
            float[] field = (float[])from.Clone();
            float[] across = new float[field.Length];
            // Three rounds of box blur give a result close to a Gaussian blur.
            for (int round = 0; round < 3; round++)
            {
                for (int row = 0; row < Full; row++)
                {
                    for (int column = 0; column < Full; column++)
                    {
                        float sum = 0f;
                        for (int step = -radius; step <= radius; step++)
                        {
                            // Samples past the edge repeat the edge pixel instead of reading
                            // outside the field.
                            sum += field[row * Full + Mathf.Clamp(column + step, 0, Full - 1)];
                        }
                        across[row * Full + column] = sum / (radius * 2 + 1);
                    }
                }
                for (int row = 0; row < Full; row++)
                {
                    for (int column = 0; column < Full; column++)
                    {
                        float sum = 0f;
                        for (int step = -radius; step <= radius; step++)
                        {
                            sum += across[Mathf.Clamp(row + step, 0, Full - 1) * Full + column];
                        }
                        field[row * Full + column] = sum / (radius * 2 + 1);
                    }
                }
            }
            return field;
        }

        /// <summary>Spreads a Full by Full field outwards by a round brush of the given radius.</summary>
        private static float[] Grow(float[] from, int radius)
        {
            float[] grown = new float[from.Length];
            for (int row = 0; row < Full; row++)
            {
                for (int column = 0; column < Full; column++)
                {
                    float most = 0f;
                    // Once a full value is found no larger one can follow, so the search stops
                    // early.
                    for (int down = -radius; down <= radius && most < 1f; down++)
                    {
                        for (int across = -radius; across <= radius; across++)
                        {
                            // The extra 1 rounds the brush out slightly so its edges are not cut
                            // flat.
                            if (across * across + down * down <= radius * radius + 1)
                            {
                                float value = from[Mathf.Clamp(row + down, 0, Full - 1) * Full + Mathf.Clamp(column + across, 0, Full - 1)];
                                if (value > most)
                                {
                                    most = value;
                                }
                            }
                        }
                    }
                    grown[row * Full + column] = most;
                }
            }
            return grown;
        }

        // Each spot: x and y are its offset from the mark, z its size.
        private static readonly Vector3[] Spots =
        {
            new Vector3(0f, 0f, 1.25f),
            new Vector3(-0.75f, 0.35f, 0.6f),
            new Vector3(0.7f, -0.45f, 0.7f),
            new Vector3(0.55f, 0.65f, 0.45f),
            new Vector3(-0.55f, -0.7f, 0.5f),
            new Vector3(1.15f, 0.25f, 0.3f),
            new Vector3(-1.2f, -0.1f, 0.28f),
        };
    }
}
