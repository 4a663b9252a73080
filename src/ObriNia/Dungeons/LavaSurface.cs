/*
 * Builds and animates a rectangle of magma under a dungeon room. Make creates the object, sets its
 * footprint and calls Build, then hangs a kill zone below it. Build lays out a vertex grid and a
 * bomb flash light, then adds either one layer using the game's blob lava material or two layers
 * of a generated crust texture, and finally places pulsing lamps. Each frame Update recomputes
 * every vertex height from Height, pans the UVs, fades the flash and pulses the lamps. Through
 * Erupt and Burst it also scatters bubbles, splashes and bombs near the local player. If Build
 * stops early, lowerMesh stays null and Update does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // The magma under the chamber floor: a rolling plane at the given
    // height, lit by flickering lamps, with a kill zone just under it.
    internal sealed class LavaSurface : MonoBehaviour
    {
        /// <summary>
        /// surface is the plane's position in root's local space. Only the x and z of scale are
        /// used, as the footprint, which the lava's local grid then spans from minus half to plus
        /// half.
        /// </summary>
        internal static void Make(Transform root, Vector3 surface, Vector3 scale)
        {
            var mine = new GameObject("Lava");
            mine.transform.SetParent(root, false);
            mine.transform.localPosition = surface;
            var lava = mine.AddComponent<LavaSurface>();
            lava.size = new Vector2(scale.x, scale.z);
            lava.Build();

            // The kill zone is a child of the lava, so it moves with it, and it sits 1.2 units
            // below the resting plane; its Half takes half the footprint across and 2 in height.
            var dying = new GameObject("LavaKill");
            dying.transform.SetParent(mine.transform, false);
            dying.transform.localPosition = new Vector3(0f, -1.2f, 0f);
            dying.AddComponent<KillZone>().Half =
                new Vector3(scale.x / 2f, 2f, scale.z / 2f);
        }

        // Dark crust with glowing seams, tiling in both directions.
        private static Texture2D Crust()
        {
            // The texture is 128 square with mipmaps and Repeat wrapping, so the UVs that Update
            // pans past 1 keep tiling.
            var result = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                name = "IT dung lava"
            };

            var pixels = new Color32[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    // a and b run from 0 to just under 2π across the texture, and every sine below
                    // uses whole multiples of them, so the pattern meets itself at the edges and
                    // leaves no seam.
                    var a = x * 2f * Mathf.PI / 128f;
                    var b = y * 2f * Mathf.PI / 128f;
                    var noise = Mathf.Sin(a * 3f + Mathf.Sin(b * 2f) * 1.4f) +
                                Mathf.Sin(b * 3f + Mathf.Sin(a * 2f + 1f) * 1.4f) +
                                Mathf.Sin((a + b) * 2f + 0.5f) * 0.8f;
                    // Glow peaks where the summed waves cross zero, which draws the seams as
                    // lines. Example: noise 0 gives glow 1; noise 0.5 gives 1 - 0.55 = 0.45,
                    // squared to about 0.2; any |noise| of about 0.91 or more gives 0, which is
                    // pure dark crust.
                    var glow = Mathf.Clamp01(1f - Mathf.Abs(noise) * 1.1f);
                    glow *= glow;

                    var dark = new Color(0.12f, 0.03f, 0.015f);
                    var mid = new Color(1f, 0.5f, 0.08f);
                    var hot = new Color(1f, 0.85f, 0.4f);
                    var c = Color.Lerp(dark, mid, glow);
                    // This second blend pushes only the brightest seams toward the hot colour: at
                    // glow 1 the colour ends 60% of the way from orange to it.
                    c = Color.Lerp(c, hot, glow * glow * 0.6f);
                    pixels[y * 128 + x] = c;
                }
            }

            result.SetPixels32(pixels);
            result.Apply();
            return result;
        }

        // Three layers of perlin at different scales and speeds. Shared by
        // the mesh and the bursts.
        private static float Height(float x, float z, float t)
        {
            // Each term is Perlin noise centred by subtracting 0.5 and then scaled, so the layers
            // swing roughly ±1.2, ±0.55 and ±0.18, near ±1.9 in all around the plane. Time shifts
            // the sample points, so the big swell drifts slowly and the finer ripples faster; the
            // constant offsets keep the layers off the same patch.
            var big = Mathf.PerlinNoise(x * 0.045f - t * 0.17f + 40f, z * 0.045f - t * 0.08f + 17f);
            var small = Mathf.PerlinNoise(x * 0.14f - t * 0.45f, z * 0.14f - t * 0.2f + 91f);
            var fine = Mathf.PerlinNoise(x * 0.42f - t * 0.9f + 7f, z * 0.42f + t * 0.3f);
            return (big - 0.5f) * 2.4f + (small - 0.5f) * 1.1f + (fine - 0.5f) * 0.35f;
        }

        /// <summary>
        /// Only sizes the vertex and UV arrays; Update fills them each frame. MarkDynamic hints
        /// that the vertices are rewritten often.
        /// </summary>
        private Mesh Grid()
        {
            var result = new Mesh { name = "IT dung lava" };
            result.MarkDynamic();
            var vertexCount = (nx + 1) * (nz + 1);
            result.vertices = new Vector3[vertexCount];
            result.uv = new Vector2[vertexCount];

            var triangles = new int[nx * nz * 6];
            var s = 0;
            for (var z = 0; z < nz; z++)
            {
                for (var x = 0; x < nx; x++)
                {
                    // Vertices are stored row by row, nx + 1 per row, so i and j are a cell's near
                    // corners and k and l the same corners one row up. Example with nx = 2: cell
                    // (0,0) uses i=0, j=1, k=3, l=4. Both triangles wind clockwise seen from
                    // above, so they face up.
                    var i = z * (nx + 1) + x;
                    var j = i + 1;
                    var k = i + nx + 1;
                    var l = k + 1;
                    triangles[s++] = i; triangles[s++] = k; triangles[s++] = l;
                    triangles[s++] = i; triangles[s++] = l; triangles[s++] = j;
                }
            }

            result.triangles = triangles;
            // These bounds are set once and Update never recalculates them, so culling relies on
            // this box; its height of Tile (14) holds the roughly ±1.9 swing from Height.
            result.bounds = new Bounds(Vector3.zero,
                new Vector3(size.x, Tile, size.y));
            return result;
        }

        // The lower layer, and the upper one when the fallback crust is used.
        private Mesh lowerMesh, upperMesh;

        private void Build()
        {
            // Without this shader the method returns before anything is built, leaving lowerMesh
            // null, which makes Update return at once.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Host.Log.LogWarning("IT dung lava: no Sprites/Default shader.");
                return;
            }

            // Cells are at most Cell (3) units wide, with at least 2 per side. Example: a width of
            // 40 gives ceil(13.33) = 14 cells, which is 15 vertices per row about 2.86 apart.
            nx = Mathf.Max(2, Mathf.CeilToInt(size.x / Cell));
            nz = Mathf.Max(2, Mathf.CeilToInt(size.y / Cell));

            // xs and zs hold each vertex's fixed local x and z; only the height changes later. va,
            // vb, ua and ub are reused buffers for the two layers, so Update allocates nothing per
            // frame.
            var vertexCount = (nx + 1) * (nz + 1);
            xs = new float[vertexCount];
            zs = new float[vertexCount];
            {
                var i = 0;
                for (var z = 0; z <= nz; z++)
                    for (var x = 0; x <= nx; x++)
                    { xs[i] = -size.x / 2f + size.x * x / nx; zs[i] = -size.y / 2f + size.y * z / nz; i++; }
            }
            va = new Vector3[vertexCount];
            vb = new Vector3[vertexCount];
            ua = new Vector2[vertexCount];
            ub = new Vector2[vertexCount];

            // A flash for the lava bombs, moved to wherever one goes off.
            flash = new GameObject("LavaFlash").AddComponent<Light>();
            flash.transform.SetParent(transform, false);
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.6f, 0.2f);
            flash.range = 40f;
            flash.intensity = 0f;
            flash.shadows = LightShadows.None;

            // The magma itself: borrow the game's blob lava material when
            // it is there.
            Material blob = null;
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab("BlobLava") : null;
            // The search takes the first material, over all child renderers including inactive
            // ones, whose name begins with LavaBlob_mat; the inner break and the check below leave
            // both loops at once.
            if (prefab != null)
            {
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material != null && material.name.StartsWith("LavaBlob_mat", StringComparison.Ordinal))
                        { blob = material; break; }
                    }
                    if (blob != null) break;
                }
            }

            if (blob != null)
            {
                lowerMesh = Grid();
                var mesh = new GameObject("Layer");
                mesh.transform.SetParent(transform, false);
                mesh.AddComponent<MeshFilter>().sharedMesh = lowerMesh;
                var drawn = mesh.AddComponent<MeshRenderer>();
                // The borrowed material is copied, so this layer can be changed without touching
                // the prefab's shared one. Only the lower grid exists on this path.
                drawn.sharedMaterial = new Material(blob);
                drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                upperMesh = null;
                AddLamps();
                return;
            }

            // No blob to borrow, so keep our own glowing crust.
            var texture = Crust();
            lowerMesh = Grid();
            upperMesh = Grid();
            // Both layers share one crust texture: the lower is drawn opaque, and the upper is
            // tinted to 0.55 alpha so the lower shows through it.
            foreach (var layer in new[] { new { Mesh = lowerMesh, Alpha = 1f }, new { Mesh = upperMesh, Alpha = 0.55f } })
            {
                var mesh = new GameObject("Layer");
                mesh.transform.SetParent(transform, false);
                mesh.AddComponent<MeshFilter>().sharedMesh = layer.Mesh;
                var drawn = mesh.AddComponent<MeshRenderer>();
                drawn.sharedMaterial = new Material(shader)
                {
                    mainTexture = texture,
                    color = new Color(1f, 1f, 1f, layer.Alpha)
                };
                drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            AddLamps();
        }

        // A flickering lamp every 24 units across the surface.
        private void AddLamps()
        {
            var made = new List<Light>();
            // Lamps start 12 units in from the near edge and step by 24 while they are inside the
            // far one. Example: a width of 40 gives x = -8 and 16, while a width of 10 gives none,
            // leaving lamps empty and the pulse loop in Update idle.
            for (var x = -size.x / 2f + 12f; x < size.x / 2f; x += 24f)
                for (var z = -size.y / 2f + 12f; z < size.y / 2f; z += 24f)
                {
                    var lamp = new GameObject("LavaLight").AddComponent<Light>();
                    lamp.transform.SetParent(transform, false);
                    lamp.transform.localPosition = new Vector3(x, 3f, z);
                    lamp.type = LightType.Point;
                    lamp.color = new Color(1f, 0.42f, 0.1f);
                    lamp.range = 26f;
                    lamp.intensity = 2.4f;
                    lamp.shadows = LightShadows.None;
                    made.Add(lamp);
                }
            lamps = made.ToArray();
            phase = new float[lamps.Length];
            // Each lamp gets a random phase from 0 to about 2π, so the lamps do not pulse in step.
            for (var i = 0; i < phase.Length; i++) phase[i] = UnityEngine.Random.value * 6.28f;
        }

        // Plays an effect at a random point around the given spot, kept on
        // the surface and riding its height.
        private void Burst(string effect, Vector3 around, float min, float max,
            float scale, float life)
        {
            // The point falls in a ring between min and max from the spot and is then clamped one
            // unit inside the footprint, so a spot beyond an edge puts its effects along that
            // edge.
            var angle = UnityEngine.Random.value * 6.2832f;
            var distance = UnityEngine.Random.Range(min, max);
            var ox = Mathf.Clamp(around.x + Mathf.Cos(angle) * distance,
                -size.x / 2f + 1f, size.x / 2f - 1f);
            var oz = Mathf.Clamp(around.z + Mathf.Sin(angle) * distance,
                -size.y / 2f + 1f, size.y / 2f - 1f);

            // The effect is lifted 0.2 above the animated height at this moment, then converted
            // from the lava's local space to world space.
            var point = transform.TransformPoint(new Vector3(ox, Height(ox, oz,
                Time.time) + 0.2f, oz));
            Fx.Play(effect, point, Quaternion.identity, life, scale, null);

            // Only the bomb lights the flash, placing it 4 units above the blast; flashLeft = 0.5
            // gives Update a half-second fade.
            if (effect == "fx_lavabomb_explosion")
            {
                flash.transform.position = point + Vector3.up * 4f;
                flashLeft = 0.5f;
            }
        }

        private void Erupt(float t)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Our own coordinates, so the burst still lands the same way
            // whatever angle the room stands at.
            var here = transform.InverseTransformPoint(player.transform.position);
            // The timers do not advance while the player is out of range, so coming back fires
            // every overdue effect in one frame. They also start at 0, so the first frame in range
            // fires all three.
            if (Mathf.Abs(here.x) > size.x / 2f + 40f ||
                Mathf.Abs(here.z) > size.y / 2f + 40f) return;

            if (t >= nextBubble)
            {
                // Each timer reschedules itself at a random gap: bubbles every 0.35 to 0.9 s,
                // splashes every 1.4 to 3.2 s and bombs every 7 to 14 s, each set farther from the
                // player than the last.
                nextBubble = t + UnityEngine.Random.Range(0.35f, 0.9f);
                Burst("fx_lavabubbling", here, 5f, 30f, 1.4f, 4f);
            }
            if (t >= nextSplash)
            {
                nextSplash = t + UnityEngine.Random.Range(1.4f, 3.2f);
                Burst(UnityEngine.Random.value < 0.5f ? "fx_lavasplash_large" : "fx_lavasplash_medium",
                    here, 8f, 36f, 1.7f, 5f);
            }
            if (t >= nextBlast)
            {
                nextBlast = t + UnityEngine.Random.Range(7f, 14f);
                Burst("fx_lavabomb_explosion", here, 14f, 42f, 1.6f, 6f);
            }
        }

        private void Update()
        {
            if (lowerMesh == null) return;
            var t = Time.time;

            for (var i = 0; i < xs.Length; i++)
            {
                var h = Height(xs[i], zs[i], t);
                va[i] = new Vector3(xs[i], h, zs[i]);
                // The upper layer rides just above the lower one.
                vb[i] = new Vector3(xs[i], h + 0.08f, zs[i]);

                // The two layers pan their textures in different directions.
                ua[i] = new Vector2(
                    xs[i] / Tile + t * 0.012f,
                    zs[i] / Tile + t * 0.006f);
                // Dividing by Tile repeats the texture every 14 units, and the upper layer's 0.7
                // factor stretches it to every 20; its constant offsets keep the two patterns out
                // of line.
                ub[i] = new Vector2(
                    xs[i] * 0.7f / Tile - t * 0.009f + 0.37f,
                    zs[i] * 0.7f / Tile + t * 0.015f + 0.11f);
            }

            lowerMesh.vertices = va;
            lowerMesh.uv = ua;
            // Normals are rebuilt each frame so the lighting follows the moving surface.
            lowerMesh.RecalculateNormals();
            // upperMesh is null on the blob-material path, so there only the lower layer is
            // updated.
            if (upperMesh != null)
            {
                upperMesh.vertices = vb;
                upperMesh.uv = ub;
                upperMesh.RecalculateNormals();
            }

            Erupt(t);

            if (flashLeft > 0f)
            {
                flashLeft -= Time.deltaTime;
                // The flash falls linearly from 7 (0.5 × 14) to 0 over half a second. Once it is
                // spent, the intensity is zeroed a single time and later frames skip the
                // assignment.
                flash.intensity = Mathf.Max(0f, flashLeft) * 14f;
            }
            else if (flash.intensity > 0f) flash.intensity = 0f;

            for (var i = 0; i < lamps.Length; i++)
            {
                if (lamps[i] == null) continue;
                // Each lamp swings between 1.7 and 3.1, with a period of about 4.8 s.
                lamps[i].intensity = 2.4f + 0.7f * Mathf.Sin(t * 1.3f + phase[i]);
            }
        }

        /// <summary>
        /// The footprint: x is the width along local x, y the depth along local z.
        /// </summary>
        private Vector2 size;
        private Light[] lamps;
        private float[] phase;

        private const float Tile = 14f;
        private const float Cell = 3f;

        private int nx, nz;
        private float[] xs, zs;
        private Vector3[] va, vb;
        private Vector2[] ua, ub;

        // When the next effects are due, and what is left of the bomb flash.
        private float nextBubble, nextSplash, nextBlast;
        private float flashLeft;
        private Light flash;
    }
}
