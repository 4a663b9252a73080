/*
 * Builds the donor-specific part of a placing summon under a given root. A middle transform is
 * placed at half the height first. Boar, Wolf and Lox then each get their own set of ribbons,
 * glows, sparks and lights, while any other donor gets only the middle transform. Pieces that
 * animate or fade receive the caller's ticks list so the owning effect can drive and fade them,
 * and each piece is built through its own FxKit.Try call.
 */
using ObriNia.Dungeons;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Pack {
internal static class PackSummonScroll {
    /// <summary>
    /// radius and height are the summon's size, and every piece below scales from them.
    /// </summary>
    internal static void Build(string donor, Transform root, float radius, float height, List<System.Action<float>> ticks) {
        Transform mid = new GameObject("TD summon mid").transform;
        mid.SetParent(root, false);
        mid.localPosition = Vector3.up * height * 0.5f;
        switch (donor) {
            case "Boar":
                FxKit.Try("juki scroll", "wanderer", () => Wanderer(root, mid, radius, height, ticks));
                break;
            case "Wolf":
                FxKit.Try("juki scroll", "frost ward", () => FrostWard(mid, radius, height, ticks));
                break;
            case "Lox":
                FxKit.Try("juki scroll", "blunt ward", () => BluntWard(mid, radius, ticks));
                break;
        }
    }

    static void Wanderer(Transform root, Transform mid, float radius, float height, List<System.Action<float>> ticks) {
        Gradient[] ribbons = {
            FxKit.Soft(new Color(1f, 0.85f, 0.25f), 0.8f),
            FxKit.Soft(new Color(1f, 0.5f, 0.1f), 0.8f),
            FxKit.Soft(new Color(1f, 0.22f, 0.12f), 0.8f)
        };
        // round is the ribbon circle radius, 60% of the summon radius; Boar's radius of 1 gives
        // 0.6 and a ribbon width of 0.032.
        float round = radius * 0.6f;
        float width = 0.02f + 0.012f * radius;
        FxKit.Try("wanderer", "ribbons", () => FxKit.Wirek(root, FxKit.Ribbons(), ribbons, round, height * 0.5f, 6f, 0.6f, width, 0f, height * 0.45f));
        FxKit.Try("wanderer", "ring", () => Px.Flare(root, new Color(1f, 0.55f, 0.15f, 0.2f), radius * 2.2f, new Vector3(0f, 0.04f, 0f), "summon ring", ticks, true, false));
        // The mote column factor is height over the circle's diameter, with a floor of 1.2; for
        // Boar, 1.3 / 1.2 is about 1.08, so 1.2 is used.
        FxKit.Try("wanderer", "sparkles", () => ScrollFx.Motes(mid, "summon sparkles", new Color(1f, 0.7f, 0.2f, 0.9f), new Color(1f, 0.95f, 0.6f, 0.9f), round, Mathf.Max(1.2f, height / (2f * round)), 14f, 0.5f, 0.03f + 0.01f * radius, 0.06f + 0.02f * radius, Vector3.zero, false));
    }

    static void FrostWard(Transform mid, float radius, float height, List<System.Action<float>> ticks) {
        Color cyan = new Color(0.35f, 0.85f, 1f);
        // Five streaks, one per entry, with alternating spin directions and tilts. Their radius
        // steps from 0.55 to 0.67 of the summon radius, and their height offset runs from -0.32 to
        // 0.32 of the height.
        float[] speeds = {3f, -3.4f, 2.6f, -3.8f, 3.2f};
        float[] tilts = {14f, -16f, 8f, -10f, 18f};
        float width = 0.022f + 0.01f * radius;
        FxKit.Try("frostward", "streaks", () => {
            Material add = FxKit.SoftRibbons();
            Gradient fade = FxKit.Soft(cyan, 0.85f);
            for (int i = 0; i < speeds.Length; i++) FxKit.Wirek(mid, add, fade, 1, radius * (0.55f + 0.03f * i), height * (-0.32f + 0.16f * i), speeds[i], 0.45f, width, tilts[i], 0f);
        });
        // Starts from the HandPotion.Chest settings and overrides the size and rate fields for
        // this summon.
        HandPotion.Spec spec = HandPotion.Chest;
        // grow scales spark speeds for summons wider than 0.4; for Wolf's radius of 1.4 it is 3.5,
        // which gives speeds from 1.05 to 1.925.
        float grow = Mathf.Max(1f, radius / 0.4f);
        spec.Radius = radius * 0.5f;
        // Tall is height over the spark column's diameter, with a floor of 1.45; for Wolf, 1.7 /
        // 1.4 is about 1.21, so 1.45 is used.
        spec.Tall = Mathf.Max(1.45f, height / (2f * spec.Radius));
        spec.Speed0 = 0.30f * grow;
        spec.Speed1 = 0.55f * grow;
        spec.Rate = 16f;
        spec.Width = width;
        spec.SparkRate = 9f;
        spec.SparkSize = 0.06f;
        spec.SparkWorld = false;
        spec.GlowSize = Mathf.Max(1.1f, radius * 2f);
        FxKit.Try("frostward", "sparks", () => HandPotion.Sparks("fx_Potion_frostresist", mid, spec, null));
        FxKit.Try("frostward", "glow", () => HandPotion.Glow("fx_Potion_frostresist", mid, spec, null, true));
        FxKit.Try("frostward", "light", () => Px.Lamp(mid, new Color(0.69f, 0.97f, 1f), Mathf.Max(4f, radius * 3.5f), 0.8f, Vector3.zero, ticks, true));
    }

    static void BluntWard(Transform mid, float radius, List<System.Action<float>> ticks) {
        Color amber = new Color(1f, 0.7f, 0.3f);
        FxKit.Try("bluntward", "glow", () => Px.Flare(mid, new Color(amber.r, amber.g, amber.b, 0.1f), Mathf.Max(1.3f, radius * 2.2f), Vector3.zero, "summon ward glow", ticks, false, true));
        FxKit.Try("bluntward", "light", () => Px.Lamp(mid, amber, Mathf.Max(3.5f, radius * 3f), 0.7f, Vector3.zero, ticks, true));
        FxKit.Try("bluntward", "orbs", () => {
            // Two orbs sit on opposite sides of the pivot, each radius * 0.6 out (1.8 units for
            // Lox), and each trails a ribbon.
            Transform pivot = FxKit.Pivot(mid, Vector3.zero, 0f, 1.5f);
            for (int i = 0; i < 2; i++) {
                GameObject hold = new GameObject("TD summon orb " + i);
                hold.transform.SetParent(pivot, false);
                hold.transform.localPosition = Quaternion.Euler(0f, i * 180f, 0f) * new Vector3(radius * 0.6f, 0f, 0f);
                Px.Flare(hold.transform, new Color(amber.r, amber.g, amber.b, 0.5f), 0.26f + 0.12f * radius, Vector3.zero, "summon orb " + i, ticks, false, true);
                FxKit.Trail(hold.transform, FxKit.SoftRibbons(), FxKit.Soft(new Color(1f, 0.65f, 0.25f), 0.5f), 0.6f, 0.05f + 0.02f * radius, true);
            }
        });
    }
}
}
