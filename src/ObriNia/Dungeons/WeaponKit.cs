using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Materials for the weapon looks, borrowed by name from the game's own
    // effect prefabs (never baked) and cached.
    internal static class WeaponKit
    {
        static Material glowTemplate;
        private static readonly Dictionary<string, Material> borrowed = new Dictionary<string, Material>();
        // the first of the prefabs that holds the named material
        internal static Material First(string material, params string[] prefabs)
        {
            // A cached entry whose material has since been destroyed compares equal to null, so it
            // is looked up again.
            if (borrowed.TryGetValue(material, out var hit) && hit != null) {
                return hit;
            }
            foreach (var prefab in prefabs) {
                hit = Fx.Borrow(prefab, material);
                if (hit != null) {
                    borrowed[material] = hit;
                    return hit;
                }
            }
            // Returns null after warning; Px.Emitter then throws on it.
            Host.Log.LogWarning("WeaponVfx: no material '" + material + "' in " + string.Join(", ", prefabs) + ".");
            return null;
        }
        // a bright streak
        internal static Material Trail()
            => First("fireworks_trail", "fx_JotunWitch_LightningBolt_Charge", "SwordNiedhoggLightning", "StaffLightning");
        // a small round glint
        internal static Material Disc()
            => First("waystone_Trail", "vfx_Potion_health_medium", "fx_GP_Player", "fx_Potion_fireresist");
        // the puff: a blooming burst
        internal static Material Poof()
            => First("fireworks_poof", "vfx_Firework_Rocket", "vfx_FireWork_SurtlingCore", "fx_Cinder_hit");
        // the sparkle: tiny additive twinkles
        internal static Material Pixel()
            => First("pixel_additive", "fx_Adrenaline1", "fx_Fader_Bite", "fx_JotunWitch_Death", "fx_HildirChest_Unlock");
        // a cold mote, falling back to the sparkle
        internal static Material Cold()
            => First("cold_sparcs", "fx_DvergerMage_Ice_hit", "fx_iceshard_launch", "vfx_ColdBall_Hit") ?? Pixel();
        // the game's Unlit/WeaponGlow material, found on a loaded weapon that wears it
        internal static Material GlowTemplate()
        {
            if (glowTemplate != null) {
                return glowTemplate;
            }
            // try the known glowing swords first, then fall back to whatever WeaponGlow material is loaded.
            foreach (var prefab in new[] { "SwordNiedhoggLightning", "SwordNiedhoggNature", "SwordNiedhoggBlood" }) {
                GameObject root = null;
                if (ZNetScene.instance != null) {
                    root = ZNetScene.instance.GetPrefab(prefab);
                }
                if (root == null && ObjectDB.instance != null) {
                    root = ObjectDB.instance.GetItemPrefab(prefab);
                }
                if (root == null) {
                    continue;
                }
                foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true)) {
                    foreach (var material in renderer.sharedMaterials) {
                        if (material != null && material.shader != null && material.shader.name == "Unlit/WeaponGlow") {
                            glowTemplate = material;
                            return material;
                        }
                    }
                }
            }
            // This scan also finds assets that are loaded but inactive. It is slow, but the result
            // is cached after the first hit.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>()) {
                if (material != null && material.shader != null && material.shader.name == "Unlit/WeaponGlow") {
                    glowTemplate = material;
                    return material;
                }
            }
            return null;
        }
        // average world scale along a transform (mesh local distances -> world metres)
        internal static float ScaleOf(Transform t)
        {
            if (t == null) {
                return 1f;
            }
            var s = t.lossyScale;
            float avg = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
            // A near-zero scale returns 1 to avoid dividing by zero in Push.
            return avg < 0.0001f ? 1f : avg;
        }
        private static MaterialPropertyBlock pushBlock;
        // sets the renderer's _VertPush property so the given world distance
        // is converted into the renderer's local units
        internal static void Push(Renderer renderer, float metres)
        {
            if (renderer == null) {
                return;
            }
            if (pushBlock == null) {
                pushBlock = new MaterialPropertyBlock();
            }
            // Reading the current block first keeps any other properties already set on the
            // renderer.
            renderer.GetPropertyBlock(pushBlock);
            // Worked example: 0.02 m on a renderer with world scale 0.5 gives _VertPush 0.04 local
            // units.
            pushBlock.SetFloat("_VertPush", metres / ScaleOf(renderer.transform));
            renderer.SetPropertyBlock(pushBlock);
        }
        internal static Gradient Ramp(Color from, Color to)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }
    }
}
