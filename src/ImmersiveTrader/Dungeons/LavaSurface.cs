/*
 * Builds a lava pool under a room root. Make creates a host at the surface point, takes its
 * footprint from the scale's x and z, builds the visible layers and lamps, and adds a KillZone
 * below covering the same footprint. Build first looks on the BlobLava prefab for a material whose
 * name starts with "LavaBlob_mat". If it finds one, it shows a single quad with a new material
 * made from it; if not, it draws two quads over a generated crust texture, the second lifted 0.08
 * m and at 55% alpha. Update then pans the quads' UVs over time and flickers each lamp. size must
 * be set before Build runs, because the quads and the lamp grid are laid out from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Dungeons;

// Lava as a visible surface: the game's own lava material, or two scrolling layers of looping
// noise over a cinder crust, flickering lamps above it, and a kill volume of its own.

internal sealed class LavaSurface : MonoBehaviour
{
    /// <summary>
    /// b stays null when the borrowed material is used, so Update then pans only a.
    /// </summary>
    private Mesh a, b;
    private Vector2 size;
    private Light[] lamps;
    /// <summary>
    /// One random offset per lamp, so the lamps flicker out of step with each other.
    /// </summary>
    private float[] phase;

    // Metres between one full repeat of the surface.
    private const float Tile = 14f;

    internal static void Make(Transform root, Vector3 surface, Vector3 scale)
    {
        var host = new GameObject("Lava");
        host.transform.SetParent(root, false);
        host.transform.localPosition = surface;
        var lava = host.AddComponent<LavaSurface>();
        lava.size = new Vector2(scale.x, scale.z);
        lava.Build();

        var kill = new GameObject("LavaKill");
        kill.transform.SetParent(host.transform, false);
        kill.transform.localPosition = new Vector3(0f, -1.2f, 0f);
        // With a half-height of 2 centred 1.2 m down, the box reaches from 0.8 m above the surface
        // to 3.2 m below it.
        kill.AddComponent<KillZone>().Half = new Vector3(scale.x / 2f, 2f, scale.z / 2f);
    }

    /// A tileable roiling noise keyed to cinder and gold; both layers scroll on it in different
    /// directions, which is what makes the surface swim instead of slide.
    private static Texture2D Crust()
    {
        const int n = 128;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "IT dung lava" };
        var px = new Color32[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                // u and w each run through one full period across the texture, and every sine uses
                // whole multiples of them, so the pattern matches at opposite edges and tiles
                // under Repeat wrapping.
                float u = x * 2f * Mathf.PI / n, w = z * 2f * Mathf.PI / n;
                float heat = Mathf.Sin(u * 3f + Mathf.Sin(w * 2f) * 1.4f)
                           + Mathf.Sin(w * 3f + Mathf.Sin(u * 2f + 1f) * 1.4f)
                           + Mathf.Sin((u + w) * 2f + 0.5f) * 0.8f;
                // gold is highest where heat crosses zero and reaches 0 once |heat| is about 0.91,
                // so the bright seams follow the noise's zero lines. Squaring narrows them: heat
                // 0.5 gives 0.45, then 0.2025.
                float gold = Mathf.Clamp01(1f - Mathf.Abs(heat) * 1.1f);
                gold *= gold;
                var crust = new Color(0.12f, 0.03f, 0.015f);
                var seam = new Color(1.0f, 0.5f, 0.08f);
                var core = new Color(1.0f, 0.85f, 0.4f);
                var c = Color.Lerp(crust, seam, gold);
                // The pale core is blended in, at most 60%, only where gold is close to 1.
                c = Color.Lerp(c, core, gold * gold * 0.6f);
                px[z * n + x] = c;
            }
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    private Mesh Quad(float lift)
    {
        float x = size.x / 2f, z = size.y / 2f;
        var m = new Mesh();
        m.vertices = new[] {
            new Vector3(-x, lift, -z), new Vector3(-x, lift, z), new Vector3(x, lift, z), new Vector3(x, lift, -z) };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        // Left at zero here, because Update writes the UVs every frame.
        m.uv = new Vector2[4];
        m.RecalculateNormals();
        m.bounds = new Bounds(Vector3.zero, new Vector3(size.x, 4f, size.y));   // hoisted layers must survive camera culling
        return m;
    }

    private void Build()
    {
        var shader = Shader.Find("Sprites/Default");
        // With no shader nothing visible is built and a stays null, so Update returns at once.
        if (shader == null) { Host.Log.LogWarning("IT dung lava: no Sprites/Default shader."); return; }

        // Borrow the game's own lava material when it is there.
        Material borrowed = null;
        var s = ZNetScene.instance;
        var blob = s != null ? s.GetPrefab("BlobLava") : null;
        if (blob != null)
            foreach (var r in blob.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("LavaBlob_mat", StringComparison.Ordinal)) { borrowed = m; break; }
                if (borrowed != null) break;
            }

        if (borrowed != null)
        {
            a = Quad(0f);
            var surface = new GameObject("Layer");
            surface.transform.SetParent(transform, false);
            surface.AddComponent<MeshFilter>().sharedMesh = a;
            var mr = surface.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(borrowed);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            b = null;
            AddLamps();
            return;
        }

        var tex = Crust();
        a = Quad(0f);
        b = Quad(0.08f);
        var layers = new[] {
            new { mesh = a, alpha = 1f },
            new { mesh = b, alpha = 0.55f },
        };
        foreach (var l in layers)
        {
            var go = new GameObject("Layer");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = l.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(shader) { mainTexture = tex, color = new Color(1, 1, 1, l.alpha) };
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
        AddLamps();
    }

    private void AddLamps()
    {
        // Lamps on a 24 m grid, 3 m above the surface.
        var list = new List<Light>();
        // Lamps start 12 m in from the near edge. A 50 m side gives x = -13 and 11, and a side of
        // 12 m or less gives no lamps at all.
        for (float x = -size.x / 2f + 12f; x < size.x / 2f; x += 24f)
            for (float z = -size.y / 2f + 12f; z < size.y / 2f; z += 24f)
            {
                var go = new GameObject("LavaLight");
                var l = go.AddComponent<Light>();
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(x, 3.0f, z);
                l.type = LightType.Point;
                l.color = new Color(1f, 0.42f, 0.1f);
                l.range = 26f;
                l.intensity = 2.4f;
                l.shadows = LightShadows.None;
                list.Add(l);
            }
        lamps = list.ToArray();
        phase = new float[lamps.Length];
        for (int i = 0; i < phase.Length; i++) phase[i] = UnityEngine.Random.value * 6.28f;
    }

    private void Update()
    {
        if (a == null) return;
        float t = Time.time;
        var ua = new Vector2[4];
        var ub = new Vector2[4];
        // Corner UVs span the surface in Tile-metre repeats; the two layers pan in different
        // directions.
        float rx = size.x / 2f / Tile, rz = size.y / 2f / Tile;
        var corner = new[] { new Vector2(-rx, -rz), new Vector2(-rx, rz), new Vector2(rx, rz), new Vector2(rx, -rz) };
        for (int i = 0; i < 4; i++)
        {
            ua[i] = corner[i] + new Vector2(t * 0.012f, t * 0.006f);
            // Scaling by 0.7 makes the upper layer repeat about every 20 m, and the fixed offset
            // shifts it away from the base layer's pattern.
            ub[i] = corner[i] * 0.7f + new Vector2(-t * 0.009f, t * 0.015f) + new Vector2(0.37f, 0.11f);
        }
        a.uv = ua;
        if (b != null) b.uv = ub;

        for (int i = 0; i < lamps.Length; i++)
            if (lamps[i] != null) lamps[i].intensity = 2.4f + 0.7f * Mathf.Sin(t * 1.3f + phase[i]);
    }
}
