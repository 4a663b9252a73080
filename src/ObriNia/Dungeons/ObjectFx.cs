using UnityEngine;

namespace ObriNia.Dungeons
{
    // A coloured column of light and particles that marks a quest's object.
    //
    internal static class ObjectFx
    {
        // the four looks
        //
        internal enum Kind { Blades, Swirl, Spiral, Hunter }

        // the column's height: the blades stand taller than the rest
        //
        internal static float HeightOf(Kind kind)
        {
            return kind == Kind.Blades ? 1.5f : 1.0f;
        }

        internal static GameObject Attach(Transform parent, Kind kind, Color colour, float size,
                                          Vector3 at)
        {
            GameObject holder = new GameObject("IT quest vfx " + kind);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = at;

            FxRig rig = holder.AddComponent<FxRig>();
            rig.Fixed = true;
            rig.Effect = "object " + kind;

            Transform mid = new GameObject("mid").transform;
            float height = HeightOf(kind);
            mid.SetParent(holder.transform, false);
            mid.localPosition = new Vector3(0f, height * 0.5f, 0f);

            string who = "object " + kind;
            // k is the size relative to each look's base; size 0.6 on Spiral gives k = 2.
            float k = size / (kind == Kind.Spiral ? 0.3f
                : kind == Kind.Hunter ? 0.5f : 0.38f);
            switch (kind)
            {
                case Kind.Blades: Blades(rig, mid, who, colour, k, height); break;
                case Kind.Swirl: Swirl(rig, mid, who, colour, k, height); break;
                case Kind.Spiral: Spiral(rig, mid, who, colour, k, height); break;
                default: Hunter(rig, mid, who, colour, k, height); break;
            }

            return holder;
        }

        // the colour drawn toward white
        private static Color Lighter(Color c, float t) { return Color.Lerp(c, Color.white, t); }

        // the colour drawn toward black
        private static Color Darker(Color c, float t) { return Color.Lerp(c, Color.black, t); }

        // a ribbon width that follows the scale only between 0.9 and 1.5 times
        //
        private static float Thick(float k, float width) { return width * Mathf.Clamp(k, 0.9f, 1.5f) * 1.7f; }

        // Three point lights up the column, at a fifth, a little over half and nine-tenths of
        // its height.
        //
        private static void Column(FxRig rig, string who, Color c, float height, float k,
                                  float intensity)
        {
            // Range never drops below 3, even when k is small.
            float range = Mathf.Max(3f, 3.5f * k);
            float[] heights = { 0.2f, 0.55f, 0.9f };
            for (int i = 0; i < heights.Length; i++)
            {
                // Columns taller than 1.2, i.e. Blades, spread their lights 5% higher.
                float y = height * heights[i] * (height > 1.2f ? 1.05f : 1f);
                FxKit.Try(who, "light " + i, () => Px.Lamp(rig.transform, c, range, intensity,
                                                     new Vector3(0f, y, 0f), rig.Ticks, false));
            }
        }

        // a soft glow, the column's lights and nine slanted ribbons
        //
        private static void Blades(FxRig rig, Transform mid, string who, Color c, float k, float height)
        {
            FxKit.Try(who, "glow", () => Px.Flare(mid, new Color(c.r, c.g, c.b, 0.14f),
                                            Mathf.Max(1.3f * k, height * 0.9f),
                                            Vector3.zero, "object glow", rig.Ticks, false, false));
            Column(rig, who, c, height, k, 0.7f);

            // nine ribbons evenly up the height, alternating slant
            FxKit.Try(who, "streaks", () =>
            {
                Gradient gradient = FxKit.Soft(Lighter(c, 0.2f), 0.95f);
                Material mat = FxKit.SoftRibbons();
                // Tops step by 0.11 of the height; slants and times alternate sign so neighbouring
                // ribbons lean and turn the opposite way.
                float[] tops = { 0.06f, 0.17f, 0.28f, 0.39f, 0.5f, 0.61f, 0.72f, 0.83f, 0.94f };
                float[] slants = { 3.0f, -3.4f, 2.6f, -3.8f, 3.2f, -2.8f, 3.6f, -3.1f, 2.9f };
                float[] times = { 14f, -16f, 8f, -10f, 18f, -12f, 10f, -18f, 6f };
                for (int j = 0; j < tops.Length; j++)
                {
                    // Each ribbon is a little wider than the last, by 0.015 × k.
                    FxKit.Wirek(rig.transform, mat, gradient, 1,
                                (0.32f + j * 0.015f) * k,
                                tops[j] * height, slants[j], 0.45f, Thick(k, 0.024f), times[j], 0f);
                }
            });
        }

        // the rested potion tuning stretched into a column: a trail swirl, sparks and a glow
        // in the colour, then the column's lights
        //
        private static void Swirl(FxRig rig, Transform mid, string who, Color c, float k, float height)
        {
            // Spec is a struct, so this is a copy and Rested itself stays unchanged.
            HandPotion.Spec swirlSpec = HandPotion.Rested;
            float baseRadius = 0.2f * k;
            swirlSpec.Radius = baseRadius;
            // Sphere height is 2·radius·Tall, so this fills the column height: k = 1 and height 1
            // give 2.5.
            swirlSpec.Tall = Mathf.Max(1.25f, height / (2f * baseRadius));
            swirlSpec.SparkWorld = false;
            swirlSpec.GlowSize = Mathf.Max(1.3f * k, height * 0.9f);
            swirlSpec.GlowCap = 0.3f;
            swirlSpec.Speed0 = 0.08f * k;
            swirlSpec.Speed1 = 0.18f * k;
            swirlSpec.Life0 = 1.4f;
            swirlSpec.Life1 = 2f;
            // Spark speed stays at least a quarter of default at small k.
            swirlSpec.SparkSpeed = 0.5f * Mathf.Max(0.5f, k);
            swirlSpec.SparkSize = 0.06f;
            // the line a touch thicker, held at the scale down and capped at the scale up
            swirlSpec.Width = Thick(k, 0.018f);
            swirlSpec.Rate = 16f;
            swirlSpec.SparkRate = 9f;
            FxKit.Try(who, "swirl", () => HandPotion.Swirl("vfx_MeadHasty", mid, swirlSpec, Lighter(c, 0.45f)));
            FxKit.Try(who, "sparks", () => HandPotion.Sparks("vfx_MeadHasty", mid, swirlSpec, Lighter(c, 0.3f)));
            FxKit.Try(who, "glow", () => HandPotion.Glow("vfx_MeadHasty", mid, swirlSpec, c));
            Column(rig, who, c, height, k, 0.8f);
        }

        // ribbons in three shades round the column, a ring flare at the foot, rising
        // sparkles and the column's lights
        //
        private static void Spiral(FxRig rig, Transform mid, string who, Color c, float k, float height)
        {
            Transform root = rig.transform;

            // the ribbons in a lighter, the plain and a darker shade of the colour
            Gradient[] gradients = {
                FxKit.Soft(Lighter(c, 0.4f), 0.9f),
                FxKit.Soft(c, 0.9f),
                FxKit.Soft(Darker(c, 0.3f), 0.9f)
            };
            FxKit.Try(who, "ribbons", () => FxKit.Wirek(root, FxKit.SoftRibbons(), gradients,
                                                  0.12f * k, height * 0.5f, 6f, 0.7f,
                                                  Thick(k, 0.022f), 0f, height * 0.45f));

            FxKit.Try(who, "ring", () => Px.Flare(root, new Color(c.r, c.g, c.b, 0.25f),
                                            Mathf.Max(0.8f * k, 0.7f), new Vector3(0f, 0.04f, 0f),
                                            "object ring", rig.Ticks, true, false));
            FxKit.Try(who, "sparkles", () =>
            {
                Color bright = Lighter(c, 0.6f);
                // Tall is worked out as in Swirl, so the motes span the column height.
                ScrollFx.Motes(mid, "object sparkles", new Color(c.r, c.g, c.b, 0.95f),
                               new Color(bright.r, bright.g, bright.b, 0.95f),
                               0.2f * k, Mathf.Max(1.2f, height / (2f * (0.2f * k))), 14f, 0.5f,
                               0.03f, 0.06f, Vector3.zero, false);
            });
            Column(rig, who, c, height, k, 0.7f);
        }

        // the hand tuning stretched into a column: the stamina potion's swirl, sparks and
        // glow in the colour, the column's lights and a ribbon wake
        //
        private static void Hunter(FxRig rig, Transform mid, string who, Color c, float k, float height)
        {
            // A copy of Hand; the hand-held tuning itself stays unchanged.
            HandPotion.Spec spec = HandPotion.Hand;
            float radius = 0.1f * k;
            spec.Rate = 22f;
            spec.Radius = radius;
            // Radius 0.1·k: with k = 1 and height 1, Tall = max(1.5, 5) = 5.
            spec.Tall = Mathf.Max(1.5f, height / (2f * radius));
            spec.Speed0 = 0.3f * k;
            spec.Speed1 = 0.6f * k;
            spec.GlowSize = Mathf.Max(0.8f * k, height * 0.8f);
            // the line width follows the scale, held within bounds
            spec.Width = Thick(k, 0.016f);
            spec.SparkWorld = false;
            spec.SparkSize = 0.06f;
            spec.SparkRate = 12f;
            spec.GlowCap = 0.35f;

            // the stamina potion's pieces in the column's hue
            FxKit.Try(who, "swirl", () => HandPotion.Swirl("vfx_Potion_stamina_medium", mid,
                                                     spec, c));
            FxKit.Try(who, "sparks", () => HandPotion.Sparks("vfx_Potion_stamina_medium", mid,
                                                       spec, Lighter(c, 0.45f)));
            FxKit.Try(who, "glow", () => HandPotion.Glow("vfx_Potion_stamina_medium", mid, spec, c));
            Column(rig, who, c, height, k, 1.0f);

            // a ribbon wake round the column
            FxKit.Try(who, "wake", () => FxKit.Wirek(rig.transform,
                FxKit.SoftRibbons(),
                FxKit.Soft(Lighter(c, 0.35f), 0.9f), 1,
                0.1f * k, height * 0.5f, 6.5f, 0.5f,
                Thick(k, 0.03f), 0f, height * 0.4f));
        }
    }
}
