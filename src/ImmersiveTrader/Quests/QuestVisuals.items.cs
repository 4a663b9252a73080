/*
 * Adds item-sized scenery and icon tools to the quest scenery builder. Bottle and ItemGlow reuse
 * the shared FromPrefab, Tint, Part, Glow and Beacon helpers. Sack builds a burlap sack and its
 * cord from procedural meshes once, and shares them afterwards. The icon helpers either copy a
 * sprite's pixels through a temporary render texture, change them on the CPU and wrap them in a
 * new sprite, or render a model on a layer of its own with its own camera and lights. On failure
 * the pixel helpers return the source sprite and RenderIcon returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestVisuals
    {
        /// <summary>
        /// The bottle's colours: the tint for the glass and its light, and a deep colour for
        /// emission.
        /// </summary>
        internal static readonly Color Moonshine = new Color(0.45f, 0.38f, 1f);
        internal static readonly Color MoonshineDeep = new Color(0.12f, 0.07f, 0.38f);

        /// <summary>
        /// Made by the first Sack call and shared by every sack after it.
        /// </summary>
        private static Mesh sackMesh;
        private static Mesh ropeMesh;
        private static Material sackMat;
        private static Material ropeMat;

        /// <summary>A faint light and a small beacon over a loose item.</summary>
        internal static void ItemGlow(GameObject root, Color color, float lift = 0.3f)
        {
            // The light sits lift metres up with a 3 m range, and the beam is 1.1 m tall.
            Glow(root, color, new Vector3(0f, lift, 0f), 3f, 0.4f);
            Beacon(root, color, 1.1f, 3.5f, 0.22f);
        }

        /// <summary>
        /// The height of a prefab's meshes, measured from the corners of each mesh's own
        /// bounds; the fallback when there is no prefab or the height is not plausible.
        /// </summary>
        internal static float PrefabHeight(string prefabName, float fallback)
        {
            // Reads mesh bounds straight from the prefab, so no copy is instantiated.
            GameObject prefab = FindPrefab(prefabName);
            if (!prefab) return fallback;

            // With no mesh at all, low and high keep their extreme starting values. high - low is
            // then negative, and the fallback is returned.
            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (!mesh) continue;
                Bounds bounds = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the minus or plus side on x, y and z,
                    // covering all eight corners. For example, corner 5 (binary 101) is (+x, -y,
                    // +z).
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    // Each corner goes from mesh space to world space and back into the prefab
                    // root's space, so the heights include every child's offset, rotation and
                    // scale relative to the root.
                    float y = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(local)).y;
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
            }
            float height = high - low;
            // Heights of 2 cm or less, or of 3 m or more, are not accepted, so a 4 m result
            // returns the fallback.
            return height > 0.02f && height < 3f ? height : fallback;
        }

        /// <summary>Turns every material under root a warm gold.</summary>
        internal static void Warm(GameObject root)
        {
            // Works like Tint with a fixed colour: each material is copied, moved 65% towards gold
            // and given a gold emission. Particle renderers are not skipped here, and lights are
            // not touched.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                r.sharedMaterials = r.sharedMaterials.Select(m =>
                {
                    if (!m) return m;
                    var x = new Material(m);
                    if (x.HasProperty("_Color"))
                        x.SetColor("_Color", Color.Lerp(x.GetColor("_Color"), new Color(0.95f, 0.75f, 0.4f), 0.65f));
                    if (x.HasProperty("_EmissionColor"))
                        x.SetColor("_EmissionColor", new Color(0.55f, 0.38f, 0.14f));
                    return x;
                }).ToArray();
            }
        }

        // A bottle of moonshine at the given height, tinted and lit.
        private static void Bottle(GameObject root, float top)
        {
            // The wine prefab is copied at 1.7 scale with its offset top metres up, then tinted
            // through the root's last child, the copy just made. The fallback cylinder, centred
            // 0.12 m above top with a y scale of 0.14, has its base near top - 0.02.
            if (FromPrefab(root, "BarleyWine", 1.7f, new Vector3(0f, top, 0f)))
                Tint(root.transform.GetChild(root.transform.childCount - 1).gameObject, Moonshine, MoonshineDeep);
            else
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, top + 0.12f, 0f),
                     new Vector3(0.12f, 0.14f, 0.12f), Vector3.zero, Moonshine);
            // The light sits 0.35 m above top, with a 3 m range.
            Glow(root, Moonshine, new Vector3(0f, top + 0.35f, 0f), 3f, 0.5f);
        }

        // ------------------------------------------------------------------ icons

        /// <summary>
        /// A torn copy of an item icon: a few holes, two rips and a ragged edge.
        /// </summary>
        internal static Sprite TearIcon(Sprite source)
        {
            // Returns the shortest distance from p to the segment between from and to, with t
            // clamped to the segment's ends.
            float DistanceToSegment(Vector2 p, Vector2 from, Vector2 to)
            {
                Vector2 along = to - from;
                float t = Mathf.Clamp01(Vector2.Dot(p - from, along) / along.sqrMagnitude);
                return (p - (from + along * t)).magnitude;
            }
            float Hash(int x, int y)
            {
                uint h = (uint)(x * 73856093 ^ y * 19349663);
                // A fixed integer hash of the pixel position, so the same icon always frays the
                // same way. Masking to 16 bits and dividing by 65535 gives a value from 0 to 1.
                return ((h ^ (h >> 13)) * 1274126177u & 65535u) / 65535f;
            }

            if (IconSizing.NoGpu) return source;
            try
            {
                Rect rect = source.textureRect;
                int width = (int)rect.width;
                int height = (int)rect.height;
                // The whole source texture is blitted into a temporary render texture, and only
                // the sprite's rectangle is read back. This way the pixels can be read even when
                // the sprite's own texture is not readable on the CPU.
                RenderTexture copy = RenderTexture.GetTemporary(source.texture.width, source.texture.height,
                    0, RenderTextureFormat.ARGB32);
                // ReadPixels reads from the active render texture, so the previous one is saved
                // here and restored right after.
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(source.texture, copy);
                RenderTexture.active = copy;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);

                Color[] pixels = texture.GetPixels();
                var solid = new bool[pixels.Length];
                // Bounding box of the pixels with alpha above 0.12. The holes and rips are placed
                // relative to this box, not to the whole sprite.
                int minX = width, maxX = 0, minY = height, maxY = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        bool on = pixels[y * width + x].a > 0.12f;
                        solid[y * width + x] = on;
                        if (!on) continue;
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
                // A box with no width or height, as with a fully clear icon, returns the source
                // untouched.
                if (maxX <= minX || maxY <= minY) return source;

                float spanX = maxX - minX;
                float spanY = maxY - minY;
                // The fixed seed 23 gives every torn icon the same hole layout, scaled to its own
                // box.
                var random = new System.Random(23);
                var holes = new List<Vector3>(); // x, y and radius
                for (int i = 0; i < 4; i++)
                {
                    // Four holes inside the middle half of the box, each with a radius of 6% to
                    // 13% of the box width. For example, a 100-pixel-wide item gets radii of 6 to
                    // 13 pixels.
                    holes.Add(new Vector3(
                        minX + spanX * (0.25f + 0.5f * (float)random.NextDouble()),
                        minY + spanY * (0.25f + 0.5f * (float)random.NextDouble()),
                        spanX * (0.06f + 0.07f * (float)random.NextDouble())));
                }
                // The rip runs from the bottom edge, 78% across, up to the middle of the box. The
                // slash runs from the left side at 35% height to 42% across.
                var ripFrom = new Vector2(minX + spanX * 0.78f, minY);
                var ripTo = new Vector2(minX + spanX * 0.55f, minY + spanY * 0.5f);
                var slashFrom = new Vector2(minX, minY + spanY * 0.35f);
                var slashTo = new Vector2(minX + spanX * 0.42f, minY + spanY * 0.46f);
                // The cuts are 3% of the width wide, but at least 1.2 pixels, so small icons still
                // show them.
                float ripWidth = Mathf.Max(1.2f, spanX * 0.03f);

                // Cuts go into a clone while solid keeps the original mask, so pixels frayed away
                // do not make their neighbours count as edge too.
                var torn = (Color[])pixels.Clone();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * width + x;
                        if (!solid[index]) continue;

                        bool cut = false;
                        var p = new Vector2(x, y);
                        foreach (Vector3 hole in holes)
                        {
                            if (Vector2.Distance(p, new Vector2(hole.x, hole.y)) < hole.z)
                            {
                                cut = true;
                                break;
                            }
                        }
                        if (!cut && (DistanceToSegment(p, ripFrom, ripTo) < ripWidth ||
                                     DistanceToSegment(p, slashFrom, slashTo) < ripWidth))
                            cut = true;
                        if (!cut)
                        {
                            // The closer to the edge, the likelier a pixel is frayed away.
                            int edge = int.MaxValue;
                            // edge becomes the distance, counted as the larger of the x and y
                            // steps, to the nearest clear or out-of-image pixel within 3. The
                            // outer loop stops early once it is 1 or less. Pixels with no clear
                            // neighbour in range keep int.MaxValue and are never frayed.
                            for (int dy = -3; dy <= 3 && edge > 1; dy++)
                            {
                                for (int dx = -3; dx <= 3; dx++)
                                {
                                    int nx = x + dx;
                                    int ny = y + dy;
                                    if (nx < 0 || ny < 0 || nx >= width || ny >= height || !solid[ny * width + nx])
                                        edge = Mathf.Min(edge, Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
                                }
                            }
                            float noise = Hash(x, y);
                            // The chance of fraying falls with depth: 55% for pixels on the rim,
                            // 30% two pixels in, and 12% three pixels in.
                            if (edge <= 1 && noise < 0.55f) cut = true;
                            else if (edge == 2 && noise < 0.3f) cut = true;
                            else if (edge == 3 && noise < 0.12f) cut = true;
                        }
                        if (cut)
                        {
                            Color c = torn[index];
                            // Only the alpha is cleared, so the colour channels keep their values.
                            c.a = 0f;
                            torn[index] = c;
                        }
                    }
                }
                texture.SetPixels(torn);
                texture.Apply();
                // The new sprite covers the whole cropped texture, with a centred pivot, at the
                // source's pixels per unit, so it shows at the same size as the source.
                return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Torn hide icon failed: " + e.Message);
                return source;
            }
        }

        /// <summary>A copy of an item icon in the given colour.</summary>
        internal static Sprite TintIcon(Sprite source, Color tint)
        {
            // The same copy-through-render-texture steps as TearIcon, followed by a per-pixel
            // recolour.
            if (IconSizing.NoGpu) return source;
            try
            {
                Rect rect = source.textureRect;
                int width = (int)rect.width;
                int height = (int)rect.height;
                RenderTexture copy = RenderTexture.GetTemporary(source.texture.width, source.texture.height,
                    0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(source.texture, copy);
                RenderTexture.active = copy;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);

                Color[] pixels = texture.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // Nearly clear pixels are left as they are.
                    if (c.a < 0.02f) continue;
                    // Luminance is taken with weights 0.3, 0.59 and 0.11. Each channel is then
                    // 1.25 times luminance times the tint, plus a small lift, capped at 1. For
                    // example, mid grey 0.5 with tint (0.45, 0.38, 1) becomes about (0.32, 0.28,
                    // 0.65).
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    pixels[i] = new Color(
                        Mathf.Min(1f, lum * 1.25f * tint.r + 0.04f),
                        Mathf.Min(1f, lum * 1.25f * tint.g + 0.04f),
                        Mathf.Min(1f, lum * 1.25f * tint.b + 0.02f),
                        c.a);
                }
                texture.SetPixels(pixels);
                texture.Apply();
                return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest icon tint failed: " + e.Message);
                return source;
            }
        }

        /// <summary>A copy of an item icon in warm gold.</summary>
        internal static Sprite WarmIcon(Sprite source)
        {
            // Same pixel copy as TintIcon, with a fixed gold mapping instead of a tint.
            if (IconSizing.NoGpu) return source;
            try
            {
                Rect rect = source.textureRect;
                int width = (int)rect.width;
                int height = (int)rect.height;
                RenderTexture copy = RenderTexture.GetTemporary(source.texture.width, source.texture.height,
                    0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(source.texture, copy);
                RenderTexture.active = copy;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);

                Color[] pixels = texture.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    if (c.a < 0.02f) continue;
                    // Red and green are lifted and blue is halved, so luminance 0.5 becomes (0.63,
                    // 0.48, 0.25).
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    pixels[i] = new Color(
                        Mathf.Min(1f, lum * 1.15f + 0.05f),
                        Mathf.Min(1f, lum * 0.9f + 0.03f),
                        lum * 0.5f,
                        c.a);
                }
                texture.SetPixels(pixels);
                texture.Apply();
                return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest icon tint failed: " + e.Message);
                return source;
            }
        }

        /// <summary>
        /// Renders a model built by the callback into a transparent icon, lit by a key and
        /// a fill light; null when there is no GPU, nothing to see or too little of it.
        /// </summary>
        internal static Texture2D RenderIcon(Action<GameObject> build, float yaw, float pitch, int size = 128)
        {
            // Returns the rendered texture, which the caller then holds. Every scene object made
            // here is destroyed before returning.
            if (IconSizing.NoGpu) return null;

            // Layer 30 is used only to isolate the model: the camera and both lights see nothing
            // else.
            const int iconLayer = 30;
            GameObject model = null;
            GameObject cameraObject = null;
            GameObject keyObject = null;
            GameObject fillObject = null;
            RenderTexture target = null;
            try
            {
                model = new GameObject("IT icon model");
                // The callback fills the empty model. Everything it adds, inactive children
                // included, is then moved onto the icon layer.
                build(model);
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = iconLayer;

                // Only active renderers count here. With none, null is returned, and finally still
                // destroys the model.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) return null;
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);

                cameraObject = new GameObject("IT icon camera");
                var camera = cameraObject.AddComponent<Camera>();
                // Disabled, so it draws only on the explicit Render call below.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // The camera clears to fully transparent black, so the icon's background stays
                // see-through.
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = 1 << iconLayer;
                camera.orthographic = true;
                // The orthographic half-height is the bounds' half-diagonal plus 2%, so the model
                // fits from any view angle. For example, a 1 x 1 x 1 model gives about 0.88.
                camera.orthographicSize = bounds.extents.magnitude * 1.02f;
                // The camera stands 8 m back from the centre along the pitch and yaw direction,
                // looking at the centre. The clip range from 0.1 to 30 then spans the model around
                // that point.
                camera.transform.position = bounds.center + Quaternion.Euler(pitch, yaw, 0f) * Vector3.back * 8f;
                camera.transform.LookAt(bounds.center);
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 30f;

                keyObject = new GameObject("IT icon key");
                var key = keyObject.AddComponent<Light>();
                key.type = LightType.Directional;
                key.cullingMask = 1 << iconLayer;
                key.color = new Color(1f, 0.93f, 0.82f);
                key.intensity = 1.15f;
                // The key light comes from 40 degrees up and 35 degrees to one side of the view.
                // The fill comes from low and behind at yaw + 140, and is cooler and weaker.
                keyObject.transform.rotation = Quaternion.Euler(40f, yaw - 35f, 0f);

                fillObject = new GameObject("IT icon fill");
                var fill = fillObject.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.cullingMask = 1 << iconLayer;
                fill.color = new Color(0.65f, 0.72f, 0.85f);
                fill.intensity = 0.55f;
                fillObject.transform.rotation = Quaternion.Euler(15f, yaw + 140f, 0f);

                // 24-bit depth lets the model's own faces hide each other correctly.
                target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                camera.Render();

                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = target;
                var icon = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear
                };
                icon.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                icon.Apply();
                RenderTexture.active = previous;

                // Pixels with alpha over 40 out of 255 must cover more than 8% of the image, or
                // the icon counts as too faint or too small and null is returned. At size 128 that
                // means more than 1310 of the 16384 pixels.
                return icon.GetPixels32().Count(p => p.a > 40) > size * size * 0.08f ? icon : null;
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest icon render failed: " + e.Message);
                return null;
            }
            finally
            {
                // On every path, the early return included, finally releases the render texture
                // and destroys the model, the camera and both lights.
                if (target != null) RenderTexture.ReleaseTemporary(target);
                foreach (GameObject go in new[] { model, cameraObject, keyObject, fillObject })
                {
                    if (go) UnityEngine.Object.DestroyImmediate(go);
                }
            }
        }

        // ------------------------------------------------------------------ sack

        private static Texture2D BurlapTexture()
        {
            // Repeat wrapping, because the sack's uvs run from 0 to 2 and tile the weave twice in
            // each direction.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // A checker of 3-pixel squares at 86%, with every third row and column
                    // darkened to 92% as a thread line.
                    float weave = (x / 3 + y / 3) % 2 == 0 ? 1f : 0.86f;
                    float thread = x % 3 == 0 || y % 3 == 0 ? 0.92f : 1f;
                    float grain = 0.88f + 0.22f * Mathf.PerlinNoise(x * 0.045f, y * 0.045f) +
                                  0.1f * Mathf.PerlinNoise(x * 0.2f, y * 0.2f);
                    // Where slow noise passes 0.72, a patch is darkened to 78%.
                    float stain = Mathf.PerlinNoise(x * 0.03f + 40f, y * 0.03f + 40f) > 0.72f ? 0.78f : 1f;
                    float shade = weave * thread * grain * stain;
                    tex.SetPixel(x, y, new Color(0.8f * shade, 0.64f * shade, 0.4f * shade, 1f));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Mesh BuildSackMesh()
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // Radius along the height: a round belly, a tied neck and a flared mouth.
            float Radius(float u)
            {
                // The belly rises as a softened sine up to radius 0.5 at u = 0.62. For example, at
                // u = 0.31 the radius is 0.5 * sin(45°)^0.75, about 0.385.
                if (u <= 0.62f)
                    return 0.5f * Mathf.Pow(Mathf.Sin(Mathf.Clamp01(u / 0.62f) * Mathf.PI * 0.5f), 0.75f);
                if (u <= 0.8f)
                {
                    // The neck eases with a cosine from 0.5 down to 0.105 between u = 0.62 and u =
                    // 0.8.
                    float neck = (u - 0.62f) / 0.18f;
                    return Mathf.Lerp(0.5f, 0.105f, 0.5f - 0.5f * Mathf.Cos(neck * Mathf.PI));
                }
                // The mouth flares quadratically, from 0.105 at u = 0.8 to 0.23 at the top.
                float mouth = (u - 0.8f) / 0.2f;
                return Mathf.Lerp(0.105f, 0.23f, mouth * mouth);
            }

            // 35 rings of 45 vertices each. The last vertex of each ring repeats the first
            // position, so the uv seam can run from 0 to 2 without wrapping back.
            const int rings = 34;
            const int segments = 44;
            for (int ring = 0; ring <= rings; ring++)
            {
                float v = ring / (float)rings;
                float radius = Radius(v);
                for (int seg = 0; seg <= segments; seg++)
                {
                    float a = seg / (float)segments * Mathf.PI * 2f;
                    // wobble adds a few percent of lumps, slump leans the belly to one side below
                    // u = 0.62, and frill ruffles the mouth by 15% above u = 0.8.
                    float wobble = 1f + 0.05f * Mathf.Sin(a * 5f + v * 6f) + 0.035f * Mathf.Sin(a * 9f - v * 11f) +
                                   0.06f * (Mathf.PerlinNoise(v * 5f, a * 1.4f) - 0.5f);
                    float slump = v < 0.62f ? 1f + 0.05f * Mathf.Sin(a + 0.5f) : 1f;
                    float frill = v > 0.8f ? 1f + 0.15f * Mathf.Sin(a * 7f + v * 30f) : 1f;
                    float r = radius * wobble * slump * frill;
                    verts.Add(new Vector3(Mathf.Cos(a) * r, v, Mathf.Sin(a) * r));
                    uvs.Add(new Vector2(seg / (float)segments * 2f, v * 2f));
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    // a and b are the same segment on this ring and on the next one, and two
                    // triangles join them into a quad.
                    int a = ring * (segments + 1) + seg;
                    int b = a + segments + 1;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            }

            // A cap closing the mouth.
            int top = verts.Count;
            // The cap's centre sits at 0.96, just below the top ring at height 1, so the closed
            // mouth dips slightly inside its rim.
            verts.Add(new Vector3(0f, 0.96f, 0f));
            uvs.Add(new Vector2(0.5f, 1.9f));
            int lastRing = rings * (segments + 1);
            for (int seg = 0; seg < segments; seg++)
            {
                tris.Add(top);
                tris.Add(lastRing + seg + 1);
                tris.Add(lastRing + seg);
            }

            var mesh = new Mesh { name = "IT sack" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A tube of the given radius along a path, its last ring narrowed.
        private static void Tube(List<Vector3> v, List<int> t, List<Vector2> uv, List<Vector3> path,
                                 float radius, int sides)
        {
            // For each path point a ring of sides + 1 vertices is added round the path's direction
            // there: towards the next point, or from the previous one at the end. Consecutive
            // rings are then joined by quads. The path needs at least two points.
            int start = v.Count;
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 dir = (i < path.Count - 1 ? path[i + 1] - path[i] : path[i] - path[i - 1]).normalized;
                // side is perpendicular to both the direction and up. For a nearly vertical
                // direction the cross product with up is too short to use, so x is used instead.
                Vector3 side = Vector3.Cross(dir, Vector3.up);
                if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(dir, Vector3.right);
                side.Normalize();
                Vector3 up = Vector3.Cross(side, dir);
                // Only the last ring is narrowed, to 55%, so each cord end tapers.
                float taper = i == path.Count - 1 ? 0.55f : 1f;
                for (int k = 0; k <= sides; k++)
                {
                    float a = (float)k / sides * Mathf.PI * 2f;
                    v.Add(path[i] + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * radius * taper);
                    // uv.y advances 0.3 per ring along the path.
                    uv.Add(new Vector2((float)k / sides, i * 0.3f));
                }
            }
            for (int i = 0; i < path.Count - 1; i++)
            {
                for (int k = 0; k < sides; k++)
                {
                    int a = start + i * (sides + 1) + k;
                    int b = a + sides + 1;
                    t.Add(a); t.Add(b); t.Add(a + 1);
                    t.Add(a + 1); t.Add(b); t.Add(b + 1);
                }
            }
        }

        // The cord round the sack's neck: two loops, a knot and two loose ends.
        private static Mesh BuildRopeMesh()
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            for (int loop = 0; loop < 2; loop++)
            {
                var path = new List<Vector3>();
                // Two loops 3.5 cm apart at about 0.75 m height, with radii 0.142 and 0.138 and a
                // slight wave. The 25-point path ends where it starts, which closes each loop.
                float y = 0.745f + loop * 0.035f;
                float r = 0.142f - loop * 0.004f;
                for (int i = 0; i <= 24; i++)
                {
                    float a = i / 24f * Mathf.PI * 2f;
                    path.Add(new Vector3(Mathf.Cos(a) * r, y + 0.006f * Mathf.Sin(a * 2f), Mathf.Sin(a) * r));
                }
                // Each loop is a tube 2.2 cm thick with 6 sides.
                Tube(verts, tris, uvs, path, 0.022f, 6);
            }

            // The knot and both loose ends start from one point on the +z side of the neck. The
            // ends hang down and out to either side.
            var knot = new Vector3(0f, 0.76f, 0.15f);
            Tube(verts, tris, uvs, new List<Vector3>
            {
                knot + new Vector3(-0.03f, 0.02f, 0f),
                knot + new Vector3(0.03f, -0.02f, 0.015f),
                knot + new Vector3(0f, 0.03f, 0.02f)
            }, 0.035f, 6);
            Tube(verts, tris, uvs, new List<Vector3>
            {
                knot,
                knot + new Vector3(0.04f, -0.1f, 0.06f),
                knot + new Vector3(0.12f, -0.2f, 0.13f),
                knot + new Vector3(0.14f, -0.3f, 0.2f),
                knot + new Vector3(0.2f, -0.36f, 0.24f)
            }, 0.017f, 5);
            Tube(verts, tris, uvs, new List<Vector3>
            {
                knot,
                knot + new Vector3(-0.05f, -0.09f, 0.07f),
                knot + new Vector3(-0.1f, -0.2f, 0.1f),
                knot + new Vector3(-0.2f, -0.27f, 0.16f),
                knot + new Vector3(-0.22f, -0.37f, 0.19f)
            }, 0.017f, 5);

            var mesh = new Mesh { name = "IT sack rope" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A burlap sack tied with a cord, turned at random.</summary>
        internal static void Sack(GameObject root, Vector3 at, float scale)
        {
            // Both meshes and both materials are made together on the first call, keyed on
            // sackMesh alone.
            if (sackMesh == null)
            {
                sackMesh = BuildSackMesh();
                ropeMesh = BuildRopeMesh();
                // The rope uses the same shader choice as the sack.
                Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                sackMat = new Material(shader) { mainTexture = BurlapTexture(), color = Color.white };
                if (sackMat.HasProperty("_Glossiness")) sackMat.SetFloat("_Glossiness", 0.04f);
                if (sackMat.HasProperty("_Metallic")) sackMat.SetFloat("_Metallic", 0f);
                ropeMat = new Material(shader) { color = new Color(0.42f, 0.29f, 0.15f) };
                if (ropeMat.HasProperty("_Glossiness")) ropeMat.SetFloat("_Glossiness", 0.1f);
            }

            var sack = new GameObject("sack");
            sack.transform.SetParent(root.transform, false);
            sack.transform.localPosition = at;
            sack.transform.localScale = Vector3.one * scale;
            // A random yaw and a lean of up to 4 degrees, so neighbouring sacks differ.
            sack.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(-4f, 4f));
            sack.AddComponent<MeshFilter>().sharedMesh = sackMesh;
            sack.AddComponent<MeshRenderer>().sharedMaterial = sackMat;

            // The rope is a child at the sack's origin, so it takes the sack's scale, turn and
            // lean. Both meshes are measured in the same unit space, where the sack is 1 tall.
            var rope = new GameObject("rope");
            rope.transform.SetParent(sack.transform, false);
            rope.AddComponent<MeshFilter>().sharedMesh = ropeMesh;
            rope.AddComponent<MeshRenderer>().sharedMaterial = ropeMat;
        }
    }
}
