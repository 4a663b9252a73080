using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace ImmersiveTrader
{
    // The dressing of a ship with traded upgrades. Every piece hangs on one object under the ship, so a removal takes it away whole; the placements are measured from the hull's own colliders and model.
    internal static class ShipLooks
    {
        // Everything a removal has to undo: the sails of the model and the pieces under the dummy
        internal sealed class Handle
        {
            /// <summary>
            /// Null until Build has upgrades to show; an empty handle's Remove then only restores
            /// the sails.
            /// </summary>
            internal GameObject Root;
            /// <summary>
            /// Each sail material with the texture and colour it had before painting, so Remove can
            /// put them back.
            /// </summary>
            internal readonly List<(Material mat, Texture tex, Color col)> Sails = new List<(Material, Texture, Color)>();
            /// <summary>
            /// Safe to call more than once: the sail list is cleared and Root is nulled, so a
            /// second call does nothing.
            /// </summary>
            internal void Remove()
            {
                // Entries whose material was already destroyed are skipped rather than thrown on.
                foreach (var s in Sails)
                {
                    if (s.mat != null)
                    {
                        s.mat.mainTexture = s.tex;
                        if (s.mat.HasProperty("_Color")) s.mat.color = s.col;
                    }
                }
                Sails.Clear();
                if (Root != null)
                {
                    // Hull materials that were blended towards paint go back before the pieces vanish
                    foreach (var bow in Root.GetComponentsInChildren<ShipBowLooks>(true)) bow.RestoreHull();
                    // The oar's looks hang on the paddle, not under Root, so they are found on the ship and removed too
                    var shipTransform = Root.transform.parent;
                    if (shipTransform != null)
                        foreach (var oar in shipTransform.GetComponentsInChildren<Transform>(true).Where(t => t.name == "IT_OarLooks").ToList())
                            UnityEngine.Object.Destroy(oar.gameObject);
                    UnityEngine.Object.Destroy(Root);
                }
                Root = null;
            }
        }

        // Where the oar's pole stands and how big the blade is
        internal static float OarPoleX = -0.27f;
        internal static float OarWidth = 1f;
        internal static float OarLength = 1.5f;

        // The shield's diameter on the hull and the extra standoff on the longboat
        internal static float ShieldDiameter = 0.8f;
        internal static float ShieldStandoffLongboat = 0.07f;
        internal static float ShieldSpacing = 1.1f;
        // The sign that turns the silver shield around when its mesh faces the hull
        internal static float SilverNormalSign = 1f;
        // How far above the rail the lantern hangs, as a fraction of the height from the rail to the stem
        internal static float LanternStemFraction = 0.2f;

        // The sail textures, one per biome, level and variant
        private static readonly Dictionary<string, Texture2D> SailTextures = new Dictionary<string, Texture2D>();

        // The structural masks of the banner trims, read once
        private static readonly Dictionary<string, Color32[]> TrimMasks = new Dictionary<string, Color32[]>();

        /// <summary>
        /// An empty upgrade list returns a handle with no Root, so nothing is added under the ship.
        /// </summary>
        internal static Handle Build(Ship ship, List<ShipUpgrade> upgrades)
        {
            var handle = new Handle();
            // Only checks for an empty list, so a null list throws here.
            if (upgrades.Count == 0) return handle;
            // Every piece, except the sail textures and the oar's looks, goes under this one
            // object, so destroying it removes them all at once.
            var root = new GameObject("IT_ShipUpgradeLooks");
            root.transform.SetParent(ship.transform, false);
            handle.Root = root;
            // Measured once, before any piece is added, so the ship's own colliders give the
            // hull's size; the shields and lantern share it.
            HullBox(ship, out var hull);
            // The paint's base without the upgrades' own pieces whatsoever
            var baseMaterial = ship.GetComponentsInChildren<MeshRenderer>(false)
                .Where(r => r.enabled && r.gameObject.activeInHierarchy && r.sharedMaterial != null
                    && !r.transform.IsChildOf(root.transform) && r.sharedMaterial.HasProperty("_Color"))
                .Select(r => r.sharedMaterial).FirstOrDefault();
            // A failing upgrade is logged and skipped, so one broken part never stops the others
            // from being built.
            foreach (var u in upgrades)
            {
                try
                {
                    switch (u.Part)
                    {
                        case ShipPart.Sail: Sail(ship, handle, u); break;
                        case ShipPart.Oars: Oar(ship, root.transform, baseMaterial, u); break;
                        case ShipPart.Hull: Shields(ship, root.transform, hull, u.Level); break;
                        case ShipPart.Bow: ShipBowLooks.Build(ship, root.transform, u.Level, baseMaterial); break;
                        case ShipPart.Lantern: Lantern(ship, root.transform, hull, baseMaterial, u); break;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Ship looks ({u.Part}): {e}"); }
            }
            // Runs after all parts exist, so it sees every shield that was placed.
            ShipShieldClearance.Apply(root);
            return handle;
        }

        // The hull of the ship read off its own box and mesh colliders, in the ship's space: the rail is the highest top of the colliders that span the middle of the length. Masts, sails, the rudder, ropes, onboard pieces and chests do not widen the hull.
        internal static void HullBox(Ship ship, out Hull hull)
        {
            // Start inverted so the first corner sets both bounds; "any" records whether a corner
            // was seen at all.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;
            float rail = float.MinValue;
            foreach (var c in ship.GetComponentsInChildren<Collider>())
            {
                // Colliders that do not describe the hull's outside are left out, so they never
                // stretch the box.
                if (ShipRamHitbox.IgnoreHullCollider(c) || c == ship.m_floatCollider) continue;
                // The parent's name is checked too, because a collider can have a generic name
                // while its parent names the mast, sail or rope.
                string id = c.name.ToLowerInvariant() + "/" + (c.transform.parent != null ? c.transform.parent.name.ToLowerInvariant() : "");
                bool aux = id.Contains("mast") || id.Contains("sail") || id.Contains("rudder") || id.Contains("rope") || id.Contains("onboard") || id.Contains("chest");
                if (aux) continue;
                Vector3 center, size;
                if (c is BoxCollider box)
                {
                    center = box.center;
                    size = box.size;
                }
                else if (c is MeshCollider meshCollider && meshCollider.sharedMesh != null)
                {
                    center = meshCollider.sharedMesh.bounds.center;
                    size = meshCollider.sharedMesh.bounds.size;
                }
                else continue;
                // The box in the ship's shape — rotated boxes are measured through their corners
                float top = float.MinValue, boxMin = float.MaxValue, boxMax = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0..7 visits all
                    // eight corners; for example, i = 5 gives (+, -, +).
                    var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners go through the collider's own transform and back into ship space, so
                    // a rotated or scaled child still gives the right extent.
                    var l = ship.transform.InverseTransformPoint(c.transform.TransformPoint(corner));
                    top = Mathf.Max(top, l.y);
                    boxMin = Mathf.Min(boxMin, l.z);
                    boxMax = Mathf.Max(boxMax, l.z);
                    min = Vector3.Min(min, l);
                    max = Vector3.Max(max, l);
                    any = true;
                }
                // A box over the middle of the hull locates the rail
                if (boxMin <= 0f && boxMax >= 0f) rail = Mathf.Max(rail, top);
            }
            // With no usable collider, a fallback box of 2.4 × 1.3 × 8 m stands in, so placement
            // still has numbers to work with.
            if (!any) { min = new Vector3(-1.2f, -0.5f, -4f); max = new Vector3(1.2f, 0.8f, 4f); }
            // With no collider across the middle, the rail falls back to the top of the hull.
            hull = new Hull { Min = min, Max = max, Stem = max.y, Rail = rail > float.MinValue ? rail : max.y };
        }

        internal struct Hull { internal Vector3 Min, Max; internal float Rail, Stem; }

        // -- materials: the ship's own paint with the colour baked in, low gloss, not metallic --

        private static Material Paint(Material baseMaterial, Color color)
        {
            // A copy, never the shared material, so the ship's own paint is untouched; without a
            // base, the Standard shader is used.
            var m = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("Standard"));
            // The base texture is dropped, so the flat colour shows alone.
            m.mainTexture = null;
            m.color = color;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        // A plank grain of 96x256 px for the oar: noisy rings along the length and a dark line where each of three planks around the circumference meets the next. Drawn once.
        private static Texture2D _wood;

        /// <summary>
        /// Made on the first call and kept for good; it is not unloaded with unused assets.
        /// </summary>
        private static Texture2D WoodTexture()
        {
            if (_wood != null) return _wood;
            const int CX = 96, CY = 256;
            var px = new Color32[CX * CY];
            for (int y = 0; y < CY; y++)
            {
                for (int x = 0; x < CX; x++)
                {
                    // Three repeats across 96 px: x = 0, 32 and 64 give u3 = 0, and these are
                    // where the dark seams fall.
                    float u3 = (x * 3f / CX) % 1f; // three tiles around the circumference
                    // Within 4 % on either side of a seam, roughly 1.3 px, brightness drops to 55
                    // %.
                    float plank = (u3 < 0.04f || u3 > 0.96f) ? 0.55f : 1f; // a dark line where the tiles meet
                    // The term (int)(x*3/CX)*7 moves each plank to its own part of the noise, so
                    // neighbouring planks show different grain.
                    float grain = 0.82f
                        + 0.18f * Mathf.PerlinNoise(x * 0.35f + (int)(x * 3f / CX) * 7f, y * 0.025f)
                        + 0.06f * Mathf.PerlinNoise(x * 1.7f, y * 0.2f);
                    // The 0.95 factor keeps the brightest grain below white; the clamp keeps the
                    // byte conversion in range.
                    byte g = (byte)Mathf.Clamp(255f * grain * plank * 0.95f, 0f, 255f);
                    px[y * CX + x] = new Color32(g, g, g, 255);
                }
            }
            // Clamp stops the seams from bleeding across the texture's edges; mipmaps are built by
            // Apply(true).
            _wood = new Texture2D(CX, CY, TextureFormat.RGBA32, true) { name = "IT_ShipWood", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            _wood.SetPixels32(px);
            _wood.Apply(true);
            _wood.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return _wood;
        }

        // -- the sail: the biome's cloth, chevrons by level, a banner trim from level 2, a ring or the biome's motif, and the biome's emblem --

        // -- shapes: primitives without colliders --

        private static GameObject Shape(Transform parent, PrimitiveType type, Material material, Vector3 position, Quaternion rotation, Vector3 scale, string name)
        {
            // The primitive's collider is removed so the decoration never takes part in physics or
            // in the ship's own raycasts.
            var o = GameObject.CreatePrimitive(type);
            o.name = name;
            // Object.Destroy is deferred to the end of the frame, so the collider still exists for
            // the rest of this frame.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = position;
            o.transform.localRotation = rotation;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().sharedMaterial = material;
            return o;
        }

        // The nearest hit on the ship's own structure; triggers, the float collider, masts, ropes and the rudder are left out
        private static bool HitShip(Ship ship, Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            // Keeps only the nearest hit on the ship; hits on other objects, and the ship's own
            // unwanted parts, are dropped.
            hit = default;
            float best = float.MaxValue;
            // The layer mask -1 tests every layer; which hits count is decided only by the filter
            // below.
            foreach (var h in Physics.RaycastAll(origin, direction, distance, -1, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider.transform.IsChildOf(ship.transform) || h.collider == ship.m_floatCollider) continue;
                string id = h.collider.name.ToLowerInvariant();
                if (id.Contains("mast") || id.Contains("rope") || id.Contains("rudder")) continue;
                if (h.distance < best) { best = h.distance; hit = h; }
            }
            // False when no hit was kept; "hit" is then default.
            return best < float.MaxValue;
        }

        private static void Sail(Ship ship, Handle handle, ShipUpgrade u)
        {
            var tex = SailTexture(u.Biome, u.Level, u.Variant);
            foreach (var sail in ship.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The name match is case-sensitive; only renderers whose name holds "Sail" are
                // painted.
                if (sail.name.Contains("Sail")) // only the sail cloth, not the mast or the ropes
                {
                    var m = sail.material; // an instance already: sharedMaterial would paint the catalogue's sail with the upgrade
                    // Records the state before painting, with white as the colour when the
                    // material has no _Color.
                    handle.Sails.Add((m, m.mainTexture, m.HasProperty("_Color") ? m.color : Color.white));
                    m.mainTexture = tex;
                    // Set to white so the texture shows in its own colours, not tinted by the
                    // catalogue's colour.
                    if (m.HasProperty("_Color")) m.color = Color.white;
                }
            }
        }

        // The sail's cloth, drawn once per biome, level and variant and kept
        private static Texture2D SailTexture(string biome, int level, string variant)
        {
            // The key joins biome, level and variant with no separator, so different inputs can
            // only share a texture if their joined text is equal.
            string key = biome + level + variant;
            // An entry whose texture was destroyed is drawn again, not returned.
            if (SailTextures.TryGetValue(key, out var cached) && cached != null) return cached;
            const int S = 512;
            // An unknown biome takes index 0, so it gets the first biome's colours.
            int bi = Math.Max(0, Array.IndexOf(ShipUpgrades.Biomes, biome));
            var cloth = (Color32)ShipUpgrades.BiomeColors[bi];
            // The prime colour is 70 % of the way to white; the ink colour is 35 % of the way to
            // black.
            var prime = (Color32)Color.Lerp(ShipUpgrades.BiomeColors[bi], Color.white, 0.7f);
            var ink = (Color32)Color.Lerp(ShipUpgrades.BiomeColors[bi], Color.black, 0.35f);
            var px = new Color32[S * S];
            for (int i = 0; i < px.Length; i++) px[i] = cloth;
            // The banner trim first: its stroke at level 2; from level 3 a dark band along the edge with the trim's check and inner check
            if (level == 2) Trim(px, S, TrimStyleOf(biome), 0, prime); // the prime is the stroke, the biome paints the rest
            if (level >= 3)
            {
                // The bottom 56 rows become a dark band for the checks to sit on.
                for (int y = 0; y < 56; y++)
                    for (int x = 0; x < S; x++) px[y * S + x] = ink;
                Trim(px, S, TrimStyleOf(biome), 1, prime);
                Trim(px, S, TrimInnerStyleOf(biome), 2, prime);
            }
            // One chevron row per level. The rows start at y = 8, 30 and 52, each 18 px tall, so
            // at level 3 the third row reaches y = 70 and crosses the top of the dark band.
            for (int k = 0; k < level; k++)
            {
                int y0 = 8 + k * 22;
                for (int y = y0; y < y0 + 18; y++)
                {
                    for (int x = 52; x < S - 52; x++)
                    {
                        float s = y - y0;
                        float mid, width;
                        // "maneuver" draws waves across the full width; "balanced" draws chevrons
                        // on the left half and waves on the right.
                        if (variant == "maneuver" || (variant == "balanced" && x >= S / 2))
                        { mid = 9f + 5f * Mathf.Sin(x * 2f * Mathf.PI / 40f); width = 3.4f; }
                        else
                        { float rel = Mathf.Abs(Mathf.Repeat(x, 48f) - 24f); mid = 15f - rel * 0.58f; width = 3.6f; }
                        // Coverage is 1 within half a width of the centre line and fades over one
                        // pixel, capped at 96 % so a trace of the cloth shows through.
                        float a = Mathf.Clamp01(width * 0.5f - Mathf.Abs(s - mid) + 0.5f) * 0.96f;
                        if (a <= 0f) continue;
                        var c = px[y * S + x];
                        // Blends towards white by a, so overlapping chevrons only lighten.
                        px[y * S + x] = new Color32((byte)(c.r + (255 - c.r) * a), (byte)(c.g + (255 - c.g) * a), (byte)(c.b + (255 - c.b) * a), 255);
                    }
                }
            }
            if (level >= 2)
            {   // A ring around the centre at level 2, the biome's motif from level 3, a little lower
                float cx = S * 0.5f;
                // From level 3 the motif sits 14 px lower, so it clears the dark band.
                float cy = S * 0.5f + (level >= 3 ? 14f : 0f);
                int radius = level >= 3 ? 214 : 176;
                // The loop bounds are clipped to the canvas. At level 3 the radius is 214 and the
                // centre is (256, 270), so rows run from 56 to 484 and columns from 42 to 470.
                for (int y = Math.Max(0, (int)cy - radius); y < Math.Min(S, (int)cy + radius); y++)
                for (int x = Math.Max(0, (int)cx - radius); x < Math.Min(S, (int)cx + radius); x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float r = Mathf.Sqrt(dx * dx + dy * dy), th = Mathf.Atan2(dy, dx);
                    // At level 2 a plain ring is drawn, fully on from r = 162 to 170.
                    float a = level >= 3 ? SailMotif(biome, r, th) : Band(r, 162f, 170f);
                    if (a <= 0f) continue;
                    var c = px[y * S + x];
                    px[y * S + x] = new Color32((byte)(c.r + (255 - c.r) * a), (byte)(c.g + (255 - c.g) * a), (byte)(c.b + (255 - c.b) * a), 255);
                }
            }
            // The biome's emblem over the middle
            var emblem = EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.ShipEmblems." + biome + ".png", "IT_ShipEmblem_" + biome,
                TextureWrapMode.Clamp, "Ship emblem missing: " + biome, true, false, FilterMode.Bilinear)?.texture;
            if (emblem != null)
            {
                try
                {
                    var ep = emblem.GetPixels32();
                    // The emblem side is 256 px at level 3 (x0 = 128, y0 = 142) and 296 px below
                    // it (x0 = 108, y0 = 108), so it always lies inside the 512 canvas.
                    int side = (int)(S * (level >= 3 ? 0.5f : 0.58f));
                    int x0 = (S - side) / 2;
                    int y0 = (S - side) / 2 + (level >= 3 ? 14 : 0);
                    for (int y = 0; y < side; y++)
                        for (int x = 0; x < side; x++)
                        {
                            // Nearest-neighbour sampling scales an emblem of any size to the side
                            // length.
                            var c = ep[(y * emblem.height / side) * emblem.width + x * emblem.width / side];
                            // Transparent pixels leave the cloth as it is; others lighten it by
                            // their alpha.
                            if (c.a == 0) continue;
                            var d = px[(y0 + y) * S + x0 + x];
                            float a = c.a / 255f;
                            px[(y0 + y) * S + x0 + x] = new Color32((byte)(d.r + (255 - d.r) * a), (byte)(d.g + (255 - d.g) * a), (byte)(d.b + (255 - d.b) * a), 255);
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Ship emblem {biome} could not be drawn: {e.Message}"); }
            }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "IT_ShipSail_" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(px);
            tex.Apply(true);
            // Kept in the dictionary for the whole session, so it must not be unloaded as unused.
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            SailTextures[key] = tex;
            return tex;
        }

        // The banner trims of each biome: the outer one and the inner one
        private static string TrimStyleOf(string biome)
        {
            switch (biome)
            {
                case "meadows": return "01";
                case "blackforest": return "09";
                case "swamp": return "02";
                case "mountains": return "01";
                case "plains": return "02";
                case "mistlands": return "09";
                default: return "01";
            }
        }

        private static string TrimInnerStyleOf(string biome)
        {
            switch (biome)
            {
                case "meadows": return "09";
                case "blackforest": return "02";
                case "swamp": return "09";
                case "mountains": return "02";
                case "plains": return "09";
                case "mistlands": return "02";
                default: return "09";
            }
        }

        // A banner trim mask of the canvas' size, blended in the given colour by one channel: 0 = stroke (red), 1 = check (green), 2 = inner check (blue)
        private static void Trim(Color32[] px, int size, string style, int channel, Color32 colour)
        {
            // A failed or missing mask is cached as null too, so the load is tried only once per
            // style.
            if (!TrimMasks.TryGetValue(style, out var mask))
            {
                try
                {
                    var t = EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.ShipTrims.trim_banner" + style + ".png", "IT_ShipTrim" + style,
                        TextureWrapMode.Clamp, "Ship trim missing: " + style, true, false, FilterMode.Bilinear)?.texture;
                    // The mask is indexed pixel for pixel against the canvas, so only one exactly
                    // 512 × 512 is used.
                    mask = t != null && t.width == size && t.height == size ? t.GetPixels32() : null;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Ship trim {style} could not be read: {e.Message}"); mask = null; }
                TrimMasks[style] = mask;
            }
            if (mask == null) return; // a trim is ornament; its lack may not be fatal
            for (int i = 0; i < px.Length; i++)
            {
                byte m = channel == 0 ? mask[i].r : channel == 1 ? mask[i].g : mask[i].b;
                float a = m / 255f;
                if (a <= 0f) continue;
                var c = px[i];
                // Unlike the white blends, this moves towards the given colour, so a dark band can
                // become light where the mask is set.
                px[i] = new Color32((byte)(c.r + (colour.r - c.r) * a), (byte)(c.g + (colour.g - c.g) * a), (byte)(c.b + (colour.b - c.b) * a), 255);
            }
        }

        // The points of a star: 1 on a spoke, falling to 0 between two spokes
        private static float Peak(float theta, int n, float sharp, float turn = 0f)
        {
            // a is the position within one spoke's sector, 0..1. The value is 1 at a = 0 or 1 and
            // 0 at a = 0.5. For example, with n = 8 a spoke lies every 45°, and 22.5° off a spoke
            // the result is 0.
            float a = Mathf.Repeat((theta + turn) * n / (2f * Mathf.PI), 1f);
            // A larger "sharp" narrows each point: with sharp = 4, a quarter of the way between
            // spokes gives 0.5⁴ ≈ 0.06.
            return Mathf.Pow(1f - 2f * Mathf.Min(a, 1f - a), sharp);
        }

        // A soft coloured ring between two radii
        private static float Band(float r, float lo, float hi) =>
            Mathf.Clamp01(r - lo + 0.5f) * Mathf.Clamp01(hi - r + 0.5f);

        // The biome's own motif around the centre of the sail
        private static float SailMotif(string biome, float r, float theta)
        {
            switch (biome)
            {
                case "meadows": // eight petals
                    // The outer edge swings between 150 and 204 with the petals, so the shape
                    // spreads out from a ring of radius 140.
                    return Band(r, 140f, 150f + 54f * Peak(theta, 8, 1.6f));
                case "blackforest": // eighteen sharp points
                    return Band(r, 146f, 154f + 50f * Peak(theta, 18, 4f));
                case "swamp": // two waving rings
                {
                    float wave = 9f * Mathf.Sin(theta * 10f);
                    return Mathf.Max(Band(r, 150f + wave, 158f + wave), Band(r, 180f - wave, 188f - wave));
                }
                case "mountains": // six points with six smaller between them
                    return Band(r, 142f, 150f + 58f * Peak(theta, 6, 1.2f) + 26f * Peak(theta, 6, 1.4f, Mathf.PI / 6f));
                case "plains": // a ring with sixteen rays
                    // A ray is drawn only where the point strength is over 0.55, so each ray is a
                    // hard-edged slice from r = 166 to 208.
                    return Mathf.Max(Band(r, 146f, 156f), Peak(theta, 16, 5f) > 0.55f ? Band(r, 166f, 208f) : 0f);
                case "mistlands": // a ring with eight narrow rays
                    return Mathf.Max(Band(r, 162f, 172f), Peak(theta, 8, 14f) > 0.5f ? Band(r, 150f, 196f) : 0f);
                default: return Band(r, 142f, 152f + 50f * Peak(theta, 10, 1.8f));
            }
        }

        // The material of the game's own flametal item

        private static Material _flametal;
        private static Material FlametalMaterial()
        {
            // Only a found material is cached; after a miss, later calls look again.
            if (_flametal != null) return _flametal;
            // Null when ObjectDB or the item is not there, and the caller then paints a gold
            // colour instead.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FlametalNew") : null;
            var r = item != null ? item.GetComponentInChildren<MeshRenderer>(true) : null;
            if (r == null || r.sharedMaterial == null)
            {
                Plugin.Log.LogWarning("Ship oar: the Flametal material was not found; the gold is painted.");
                return null;
            }
            _flametal = r.sharedMaterial;
            return _flametal;
        }

        private static void Oar(Ship ship, Transform root, Material baseMaterial, ShipUpgrade u)
        {
            var rudder = ship.m_rudderObject != null ? ship.m_rudderObject.transform : null;
            // Without a rudder, or with a rudder that has no child, no oar is built.
            if (rudder == null || rudder.childCount == 0) return;
            var paddle = rudder.GetChild(0);
            var looks = new GameObject("IT_OarLooks").transform;
            // After these parentings the pose is reset to identity, so the looks follow the
            // paddle's own transform exactly.
            looks.SetParent(paddle, false);
            looks.SetParent(root, true);
            looks.SetParent(paddle, true);
            looks.localPosition = Vector3.zero;
            looks.localRotation = Quaternion.identity;
            looks.localScale = Vector3.one;
            // The paint: the variant's own colour
            var paint = ShipUpgrades.VariantColor(u.Variant,
                new Color(0.78f, 0.36f, 0.24f), new Color(0.36f, 0.58f, 0.62f), new Color(0.8f, 0.62f, 0.3f));
            // The blade in painted wood with a dark spine; from level 2 a rim, edges, a head and two bands up the pole in steel; from level 3 these in flametal with bosses, a third band and a pommel.
            var wood = Paint(baseMaterial, paint);
            wood.mainTexture = WoodTexture();
            var bind = Paint(baseMaterial, Color.Lerp(paint, new Color(0.12f, 0.07f, 0.04f), 0.55f));
            var steel = Paint(baseMaterial, new Color(0.42f, 0.44f, 0.5f));
            // The Flametal material is shared as it is and not copied, so it must never be changed
            // here.
            var gold = FlametalMaterial() ?? Paint(baseMaterial, new Color(0.95f, 0.74f, 0.25f));
            var accent = u.Level >= 3 ? gold : steel;
            // The pole tilts by 35° in the paddle's y–z plane. "handle" runs along the pole and
            // "arm" across it, at right angles.
            float theta = 35f * Mathf.Deg2Rad; // the pole's fixed tilt
            var handle = new Vector3(0f, Mathf.Cos(theta), -Mathf.Sin(theta)); // along the pole
            var arm = new Vector3(0f, Mathf.Sin(theta), Mathf.Cos(theta)); // across, where the blade lies
            var tip = new Vector3(OarPoleX, -1.66f, 0.98f);
            // Distances are measured from the tip along the pole. For example, At(1) is 1 m from
            // the blade's end towards the pommel.
            Vector3 At(float down) { return tip + handle * down; } // where the pole's point is along it, counted from the blade
            var plat = Quaternion.LookRotation(arm, handle);
            // A cylinder's axis is its local y; turning it 90° about z lays the round head flat
            // within the blade's plane.
            var across = plat * Quaternion.Euler(0f, 0f, 90f);
            // Each level past 1 adds 0.1 m of width and 0.15 m of length. At level 3 that gives
            // width 1.2, length 1.8 and hl 1.2.
            float width = OarWidth + 0.1f * (u.Level - 1);
            float length = OarLength + 0.15f * (u.Level - 1);
            float thick = 0.09f;
            // The straight part of the blade, without the half-width taken by its round head.
            float hl = length - width * 0.5f;
            // The blade and its head
            Shape(looks, PrimitiveType.Cube, wood, At(width * 0.5f + hl * 0.5f), plat, new Vector3(thick, hl, width), "blade");
            Shape(looks, PrimitiveType.Cylinder, wood, At(width * 0.5f), across, new Vector3(width, thick * 0.5f, width), "round");
            Shape(looks, PrimitiveType.Cube, bind, At(width * 0.5f + hl * 0.5f + 0.05f), plat, new Vector3(thick * 1.35f, hl + 0.1f, 0.09f), "spine");
            if (u.Level >= 2)
            {
                // A rim around the blade's round head, edges along both sides, a head across its end and two bands up the pole
                Shape(looks, PrimitiveType.Cylinder, accent, At(width * 0.5f), across, new Vector3(width + 0.09f, thick * 0.36f, width + 0.09f), "rim");
                // One edge on each side of the blade, half a width out along the arm.
                foreach (float s in new[] { -1f, 1f })
                    Shape(looks, PrimitiveType.Cube, accent, At(width * 0.5f + hl * 0.5f) + arm * (s * width * 0.5f), plat, new Vector3(thick * 1.25f, hl, 0.06f), "edge");
                Shape(looks, PrimitiveType.Cube, accent, At(length), plat, new Vector3(thick * 1.25f, 0.06f, width + 0.06f), "head");
                // At level 3 with length 1.8, the bands sit 2.3 m and 2.9 m up the pole; the third
                // band and the pommel come at 3.5 and 3.62 m.
                foreach (float b in new[] { length + 0.5f, length + 1.1f })
                    Shape(looks, PrimitiveType.Cylinder, accent, At(b), Quaternion.LookRotation(arm, handle), new Vector3(0.24f, 0.05f, 0.24f), "band");
            }
            if (u.Level >= 3)
            {
                // Two bosses on the blade's head, a third band up the pole and a pommel, in flametal
                foreach (float s in new[] { -1f, 1f })
                    Shape(looks, PrimitiveType.Sphere, gold, At(width * 0.5f) + new Vector3(s * thick * 0.62f, 0f, 0f), Quaternion.identity, new Vector3(0.09f, 0.2f, 0.2f), "boss");
                Shape(looks, PrimitiveType.Cylinder, gold, At(length + 1.7f), Quaternion.LookRotation(arm, handle), new Vector3(0.24f, 0.05f, 0.24f), "band");
                Shape(looks, PrimitiveType.Sphere, gold, At(3.62f), Quaternion.identity, new Vector3(0.23f, 0.23f, 0.23f), "pommel");
            }
        }

        // -- the shields and the lantern, placed on the hull's geometry --

        // Weakest to strongest, one per level
        private static readonly string[] ShieldItems = { "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldSilver" };

        // Shields along both sides of the hull: the game's own shield model, scaled to the set diameter — the bucklers are turned to face outward, the silver shield faces outward as it is.
        private static void Shields(Ship ship, Transform root, Hull hull, int level)
        {
            // The level is clamped to 1..3, so levels below 1 take the bronze buckler and levels
            // above 3 the silver shield.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ShieldItems[Math.Max(0, Math.Min(2, level - 1))]) : null;
            var meshFilter = item != null ? item.GetComponentInChildren<MeshFilter>(true) : null;
            var modelRenderer = meshFilter != null ? meshFilter.GetComponent<Renderer>() : null;
            if (meshFilter == null || modelRenderer == null || meshFilter.sharedMesh == null)
            {
                Plugin.Log.LogWarning($"Ship shields: the model of {ShieldItems[Math.Max(0, Math.Min(2, level - 1))]} was not found.");
                return;
            }
            var mesh = meshFilter.sharedMesh;
            bool silver = level >= 3;
            var size = mesh.bounds.size;
            var ctr = mesh.bounds.center;
            // Only the x part of the lossy scale is used, on the view that the prefab's scale is
            // uniform.
            float ls = meshFilter.transform.lossyScale.x; // the model's prefab bakes a scale into its pieces
            // The bucklers lie flat in x–z and the silver shield stands in x–y, so the face's
            // diameter and the thickness axis differ between them.
            float span = silver ? Mathf.Max(size.x, size.y) : Mathf.Max(size.x, size.z); // the flat diameter of the face
            // The two ls factors cancel, so fit is the diameter divided by the mesh span; for
            // example, 0.8 / 1.6 = 0.5.
            float fit = ls * ShieldDiameter / (span * ls);
            float thick = (silver ? size.z : size.y) * fit;
            // A copy, so greying the silver shield leaves the game's item unchanged.
            var material = new Material(modelRenderer.sharedMaterial);
            if (silver) // the silver shield darkened to grey
            {
                if (material.HasProperty("_Saturation")) material.SetFloat("_Saturation", -1f);
                if (material.HasProperty("_Value")) material.SetFloat("_Value", 0.45f);
            }
            // Evenly spaced over the middle half of the hull's length, a little aft of its centre: three to five per side
            float broken = (hull.Max.z - hull.Min.z) * 0.5f;
            float bz = (hull.Max.z + hull.Min.z) * 0.5f - (hull.Max.z - hull.Min.z) * 0.04f;
            // level + 2 clamped to 3..5, so k − 1 is never zero in the spacing below. For example,
            // for a hull from z = −5 to 5 at level 1: broken = 5 and bz = −0.4, so z = −2.9, −0.4
            // and 2.1.
            int k = Math.Max(1, Math.Min(3, level)) + 2;
            // The shield's centre hangs 38 % of its diameter below the rail.
            float y = hull.Rail - ShieldDiameter * 0.38f;
            var surface = HullSurface.Of(ship, root);
            if (surface == null) Plugin.Log.LogWarning("Ship shields: the hull's model could not be read; the colliders are used.");
            for (int i = 0; i < k; i++)
            {
                float z = bz - broken * 0.5f + broken * i / (k - 1);
                foreach (float side in new[] { -1f, 1f })
                {
                    // The wider of the two half-widths, so the ray starts 2 m outside either
                    // flank.
                    float inner = Mathf.Max(hull.Max.x, -hull.Min.x);
                    Vector3 point, normal;
                    float back = 0f;
                    // The hull's skin from its model when it can be read, otherwise from its colliders
                    if (surface != null && surface.Fit(side, inner + 2f, y, z, ShieldDiameter * 0.5f, out var sp, out var sn, out var sb))
                    {
                        normal = ship.transform.TransformDirection(sn).normalized;
                        point = ship.transform.TransformPoint(sp) + normal * sb;
                    }
                    else
                    {
                        // The ray starts 2 m outside the flank and runs 6 m inward, far enough to
                        // reach the middle of most hulls.
                        var ro = ship.transform.TransformPoint(new Vector3(side * (inner + 2f), y, z));
                        var dir = ship.transform.right * -side;
                        if (HitShip(ship, ro, dir, 6f, out var hit))
                        {
                            point = hit.point;
                            normal = hit.normal;
                        }
                        else
                        {
                            // With no hit, the shield goes on the box's side with a straight-out
                            // normal.
                            point = ship.transform.TransformPoint(new Vector3(side * inner, y, z));
                            normal = ship.transform.right * side;
                        }
                        // A normal less than about 78° from straight out counts as side-facing;
                        // anything steeper is replaced, so the shield never lies along a bow or
                        // stern cap.
                        if (Vector3.Dot(normal, ship.transform.right * side) < 0.2f)
                            normal = ship.transform.right * side; // a cap is never a side
                        // The longboat gets its own standoff
                        back = Utils.GetPrefabName(ship.gameObject) == "VikingShip" ? ShieldStandoffLongboat : 0f;
                    }
                    var pivot = new GameObject("IT_Shield").transform;
                    pivot.SetParent(root, false);
                    // Offset by half the thickness plus a centimetre, so the back face sits just
                    // off the skin.
                    pivot.position = point + normal.normalized * (thick * 0.5f + 0.01f + back); // a centimetre off the hull
                    var rot = Quaternion.LookRotation(normal, ship.transform.up);
                    pivot.rotation = silver
                        ? rot * (SilverNormalSign > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f)) // turned around when the mesh faces the hull
                        : rot * Quaternion.Euler(90f, 0f, 0f);
                    var looks = new GameObject("model");
                    looks.transform.SetParent(pivot, false);
                    looks.transform.localScale = Vector3.one * fit;
                    // Shifts the mesh by its scaled bounds centre, so the pivot sits at the
                    // shield's middle.
                    looks.transform.localPosition = -Vector3.Scale(ctr, Vector3.one * fit);
                    looks.AddComponent<MeshFilter>().sharedMesh = mesh;
                    looks.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
            }
        }

        // The lantern at the bow: a plate with the game's own lantern model on it, hung a little above the rail
        private static void Lantern(Ship ship, Transform root, Hull hull, Material baseMaterial, ShipUpgrade u)
        {
            // The height above the rail, and a first guess for the bow's end
            float height = hull.Rail + Mathf.Clamp((hull.Stem - hull.Rail) * LanternStemFraction, 0.35f, 0.9f);
            // Used only when no ray finds the bow: 0.3 m behind the box's front.
            float along = hull.Max.z - 0.3f;
            float sway = 0f;
            // Rays from ahead of the bow across ±0.8 m: the hits within 30 cm of the frontmost one give the stem
            var bow = new List<Vector3>();
            // 81 rays spaced 2 cm apart cross the width at lantern height, each starting 3 m ahead
            // of the box and running 8 m aft.
            for (float ox = -0.8f; ox <= 0.8f; ox += 0.02f)
                if (HitShip(ship, ship.transform.TransformPoint(new Vector3(ox, height, hull.Max.z + 3f)), -ship.transform.forward, 8f, out var h))
                    bow.Add(ship.transform.InverseTransformPoint(h.point));
            if (bow.Count > 0)
            {
                float frontZ = bow.Max(p => p.z);
                // A 30 cm margin gathers the hits on the stem, leaving out those farther back on
                // the flanks.
                var front = bow.Where(p => p.z >= frontZ - 0.3f).ToList(); // the hits at the very front
                sway = (front.Min(p => p.x) + front.Max(p => p.x)) * 0.5f; // centred between them
                // For example, front hits from x = −0.1 to 0.3 give a sway of 0.1, which is
                // snapped to 0.
                if (Mathf.Abs(sway) < 0.2f) sway = 0f; // close to the middle counts as the middle
                // The z of the front hit nearest the centre, so the plate sits right on the stem.
                along = front.OrderBy(p => Mathf.Abs(p.x - sway)).First().z; // the front hit closest to that centre
            }
            else if (HitShip(ship, ship.transform.TransformPoint(new Vector3(0f, height, hull.Max.z + 3f)), -ship.transform.forward, 6f, out var bowHit))
                along = ship.transform.InverseTransformPoint(bowHit.point).z; // no hit across: one ray down the middle
            var pivot = new GameObject("IT_Lantern").transform;
            pivot.SetParent(root, false);
            pivot.localPosition = new Vector3(sway, height, along);
            var patina = Paint(baseMaterial, new Color(0.35f, 0.24f, 0.15f));
            Shape(pivot, PrimitiveType.Cube, patina, new Vector3(0f, 0.17f, 0.01f), Quaternion.identity, new Vector3(0.2f, 0.4f, 0.04f), "plate");
            // The game's own lantern model without its scripts, colliders and sounds; its lights take the variant's range and intensity and cast no shadow, or go out under the hood
            var tip = new GameObject("top").transform;
            tip.SetParent(pivot, false);
            // Null when the prefab manager or the prefab is missing; then only the plate and the
            // empty "top" are built.
            var torch = Jotunn.Managers.PrefabManager.Instance != null ? Jotunn.Managers.PrefabManager.Instance.GetPrefab(ShipUpgrades.VanillaLantern(u.Variant)) : null;
            var flame = torch != null ? torch.transform.Find("attach/equiped/default") : null;
            bool hooded = u.Variant == "hooded";
            var flameLight = new Color(1f, 0.85f, 0.6f); // the flame's colour, for the hooded beam
            if (flame != null)
            {
                var bulb = UnityEngine.Object.Instantiate(flame.gameObject, tip, false);
                bulb.name = "model";
                bulb.transform.localPosition = Vector3.zero;
                bulb.transform.localRotation = Quaternion.identity;
                // Removed at once rather than at the end of the frame, so the bounds below and the
                // lights see only what remains.
                foreach (var mono in bulb.GetComponentsInChildren<MonoBehaviour>(true).ToList()) UnityEngine.Object.DestroyImmediate(mono);
                foreach (var col in bulb.GetComponentsInChildren<Collider>(true).ToList()) UnityEngine.Object.DestroyImmediate(col);
                foreach (var aud in bulb.GetComponentsInChildren<AudioSource>(true).ToList()) UnityEngine.Object.DestroyImmediate(aud);
                foreach (var light in bulb.GetComponentsInChildren<Light>(true))
                {
                    if (hooded)
                    {
                        // The loop keeps the last light's colour when the model has more than one.
                        flameLight = light.color; // the beam takes its colour, the model's own light goes out
                        light.enabled = false;
                    }
                    else
                    {
                        flameLight = light.color;
                        light.range = ShipUpgrades.LanternRadius(u.Variant);
                        light.intensity = ShipUpgrades.LanternIntensity(u.Variant, light.intensity);
                        light.shadows = LightShadows.None; // a torch-sized light must not lay its shadow across the deck
                    }
                }
                // The model's mesh bounds in the lantern's space, without particles: the model is set on the plate from them
                var rs = bulb.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToList();
                if (rs.Count > 0)
                {
                    var pts = new List<Vector3>();
                    foreach (var r in rs)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null) continue;
                        var b = mf.sharedMesh.bounds;
                        for (int sx = -1; sx <= 1; sx += 2)
                        for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2) // the corners through the model's actual transforms
                            pts.Add(pivot.InverseTransformPoint(r.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz)))));
                    }
                    if (pts.Count > 0)
                    {
                        float minx = pts.Min(p => p.x), maxx = pts.Max(p => p.x), miny = pts.Min(p => p.y), minz = pts.Min(p => p.z);
                        // centred across, its bottom on the pivot and its back just in front of the plate
                        tip.localPosition += new Vector3(-(minx + maxx) * 0.5f, -miny, 0.03f - minz);
                    }
                }
            }
            if (hooded)
            {   // Under the hood a spot light shines forward, shaped after the dverger helmet's light
                // When the helmet or its light is missing, the beam falls back to a 75° cone at
                // intensity 1.5.
                var bowl = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("HelmetDverger") : null;
                var spot = bowl != null ? bowl.GetComponentInChildren<Light>(true) : null;
                var beam = new GameObject("IT_ShipBeam");
                beam.transform.SetParent(tip, false);
                beam.transform.localPosition = new Vector3(0f, 0.25f, 0.25f);
                // tilted slightly downward
                beam.transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
                var l = beam.AddComponent<Light>();
                l.type = LightType.Spot;
                l.color = flameLight;
                l.shadows = LightShadows.None;
                // 1.6 times the helmet's angle, capped at 120°.
                l.spotAngle = spot != null ? Mathf.Min(120f, spot.spotAngle * 1.6f) : 75f; // wider than the helmet's, at most 120°
                l.range = ShipUpgrades.LanternRadius("hooded");
                l.intensity = (spot != null ? spot.intensity : 1.5f) * 1.3f * ShipUpgrades.LightFactor("hooded");
                if (spot != null && spot.cookie != null) l.cookie = spot.cookie;
            }
            // From level 2 wisps drift around the lantern
            if (u.Level >= 2)
                ShipLanternWisps.Attach(tip, ShipUpgrades.LanternWisps(u.Variant), ShipUpgrades.LanternMistRadius(u.Variant));
        }

        // The hull's model as triangles in the ship's space, read once for placing pieces on its skin
        private sealed class HullSurface
        {
            private readonly Vector3[] _a, _b, _c, _n;
            private readonly float[] _area;
            private HullSurface(Vector3[] a, Vector3[] b, Vector3[] c, Vector3[] n, float[] area) { _a = a; _b = b; _c = c; _n = n; _area = area; }

            internal static HullSurface Of(Ship ship, Transform looks)
            {
                var mf = ship.GetComponentsInChildren<MeshFilter>(false)
                    .FirstOrDefault(f => f.name == "hull" && f.gameObject.activeInHierarchy && f.sharedMesh != null
                        && f.sharedMesh.isReadable && !f.transform.IsChildOf(looks));
                if (mf == null) return null;
                var mesh = mf.sharedMesh;
                // Mesh space to ship space in one matrix, so every stored point and normal is in
                // the ship's frame, the same frame Fit is given.
                var l2s = ship.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // Reading vertices needs a readable mesh; the filter above takes only such meshes.
                var vs = mesh.vertices;
                var ns = mesh.normals;
                var tris = mesh.triangles;
                int n = tris.Length / 3;
                var pa = new Vector3[n]; var pb = new Vector3[n]; var pc = new Vector3[n]; var pn = new Vector3[n]; var ar = new float[n];
                int k = 0;
                for (int t = 0; t < n; t++)
                {
                    int i0 = tris[t * 3], i1 = tris[t * 3 + 1], i2 = tris[t * 3 + 2];
                    var p = l2s.MultiplyPoint3x4(vs[i0]);
                    var q = l2s.MultiplyPoint3x4(vs[i1]);
                    var r = l2s.MultiplyPoint3x4(vs[i2]);
                    var an = Vector3.Cross(q - p, r - p);
                    float mag = an.magnitude;
                    // Faces with a near-zero cross product have no usable normal and are dropped,
                    // and k counts only the kept faces.
                    if (mag < 1e-6f) continue; // a degenerate face is nobody's surface
                    // The face turned to agree with the mesh's stored normals, also where the transform mirrors the model
                    if (ns.Length == vs.Length && Vector3.Dot(an, l2s.MultiplyVector(ns[i0] + ns[i1] + ns[i2])) < 0f)
                        an = -an;
                    pa[k] = p; pb[k] = q; pc[k] = r; pn[k] = an / mag; ar[k] = mag * 0.5f;
                    k++;
                }
                // With no valid face, the caller falls back to the colliders.
                if (k == 0) return null;
                // The arrays are trimmed to the kept faces, so every index below is valid.
                Array.Resize(ref pa, k); Array.Resize(ref pb, k); Array.Resize(ref pc, k); Array.Resize(ref pn, k); Array.Resize(ref ar, k);
                return new HullSurface(pa, pb, pc, pn, ar);
            }

            // A ray from outside the flank at height y and length z onto the hull's faces: the nearest contact, the skin's normal around it, and how far the skin there stands out beyond the contact.
            internal bool Fit(float side, float outside, float y, float z, float radius, out Vector3 point, out Vector3 normal, out float back)
            {
                point = default;
                // Straight out of the flank unless the faces around the contact give a normal.
                normal = new Vector3(side, 0f, 0f);
                back = 0f;
                var origin = new Vector3(side * outside, y, z);
                var direction = new Vector3(-side, 0f, 0f);
                float depth = float.MaxValue;
                for (int i = 0; i < _a.Length; i++)
                {
                    // Faces turned inward or edge-on to the flank are skipped, so the ray meets
                    // only the outer skin.
                    if (Vector3.Dot(_n[i], new Vector3(side, 0f, 0f)) < 0.05f) continue; // not a face turned to the flank
                    // Möller–Trumbore against the face
                    var e1 = _b[i] - _a[i];
                    var e2 = _c[i] - _a[i];
                    var pv = Vector3.Cross(direction, e2);
                    float det = Vector3.Dot(e1, pv);
                    // A near-zero det means the ray runs parallel to the face.
                    if (Mathf.Abs(det) < 1e-8f) continue;
                    float inv = 1f / det;
                    var tv = origin - _a[i];
                    float u = Vector3.Dot(tv, pv) * inv;
                    if (u < 0f || u > 1f) continue;
                    var qv = Vector3.Cross(tv, e1);
                    float v = Vector3.Dot(direction, qv) * inv;
                    if (v < 0f || u + v > 1f) continue;
                    float t = Vector3.Dot(e2, qv) * inv;
                    // Only hits ahead of the origin count, and the nearest wins, which is the
                    // outermost skin.
                    if (t > 0f && t < depth) depth = t;
                }
                if (depth == float.MaxValue) return false;
                point = origin + direction * depth;
                // The skin's normal, area-weighted over the flank's faces within the radius of the contact
                var sum = Vector3.zero;
                var local = new List<int>();
                for (int i = 0; i < _a.Length; i++)
                {
                    // The test uses each face's centroid, so a large face whose centre lies
                    // outside the radius is left out even if it touches the contact.
                    if (((_a[i] + _b[i] + _c[i]) / 3f - point).magnitude > radius) continue;
                    if (Vector3.Dot(_n[i], new Vector3(side, 0f, 0f)) < 0.2f) continue;
                    sum += _n[i] * _area[i];
                    local.Add(i);
                }
                // With no faces nearby, the contact stands with the straight-out normal and no
                // offset.
                if (local.Count == 0 || sum.magnitude < 1e-5f) return true;
                normal = sum.normalized;
                // The same 0.2 limit as the collider path, so a blended normal cannot turn the
                // shield towards the bow or stern.
                if (Vector3.Dot(normal, new Vector3(side, 0f, 0f)) < 0.2f)
                    normal = new Vector3(side, 0f, 0f);
                // How far the faces stand out along that normal: the depth below which 85 % of their area lies
                var wp = point;
                var wn = normal;
                // Each face's centroid height above the contact, measured along the normal and
                // weighted by area.
                var pairs = local.Select(i => (d: Vector3.Dot((_a[i] + _b[i] + _c[i]) / 3f - wp, wn), w: _area[i])).OrderBy(t => t.d).ToList();
                float total = pairs.Sum(t => t.w), acc = 0f;
                // For example, with faces of area 1, 1 and 2 at heights 0, 0.02 and 0.05 m, 85 %
                // of the total of 4 is reached at the last face, so back = 0.05. A negative height
                // gives 0.
                foreach (var (d, w) in pairs) { acc += w; if (acc >= total * 0.85f) { back = Mathf.Max(0f, d); break; } }
                return true;
            }
        }
    }
}
