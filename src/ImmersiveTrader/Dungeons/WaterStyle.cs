/*
 * Holds a fixed table of named water looks and writes one onto a water material. Get matches a
 * name case-insensitively against All and falls back to the first entry, "Game". Apply then copies
 * the style's floats and colours onto whichever of the material's shader properties exist, once
 * under the plain names and again under the Ashlands-prefixed names. It leaves the material
 * untouched for "Game" or a null material.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Water types: per material, the deep, shallow and surface colours, the foam colour, the normal
    // power, the normal scale, the refraction scale, the foam depth, the depth fade and the glossiness.
    // "Game" leaves the material exactly as the game built it.
    internal sealed class WaterStyle
    {
        internal string Name;
        internal bool Game;

        // Per-material values.
        internal float DepthFade;
        internal float NormalPower;
        internal float NormalScale;
        internal float RefractionScale;
        internal float FoamDepth;
        internal float Glossiness;

        internal Color Top;
        internal Color Bottom;
        internal Color Shallow;
        internal Color Surface;
        internal Color Foam;
        internal Color Tint;

        /// <summary>
        /// Only the Ashlands entry sets Pulse, to 0.18; every other style keeps 0, and all keep
        /// PulseSpeed at 0.35.
        /// </summary>
        internal float PulseSpeed = 0.35f;
        internal float Pulse;

        /// <summary>
        /// Colour shorthand whose alpha defaults to 1; the foam colours pass a low alpha.
        /// </summary>
        private static Color C(float r, float g, float b, float a = 1f)
        {
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// The "Game" entry must stay first, since Get returns All[0] for any unmatched name. It
        /// sets only Tint, and Apply writes nothing for it.
        /// </summary>
        internal static readonly WaterStyle[] All = new[]
        {
            new WaterStyle { Name = "Game", Game = true, Tint = C(0.75f, 0.88f, 1f) },
            new WaterStyle
            {
                Name = "Tropical", DepthFade = 18f, NormalPower = 0.35f, NormalScale = 0.05f,
                RefractionScale = 0.06f, FoamDepth = 0.04f, Glossiness = 0.97f,
                Top = C(0.34f, 0.8f, 0.74f), Bottom = C(0.08f, 0.42f, 0.48f),
                Shallow = C(0.55f, 0.88f, 0.76f), Surface = C(0.85f, 0.97f, 0.97f),
                Foam = C(0.9f, 0.97f, 0.97f, 0.12f), Tint = C(0.8f, 0.96f, 0.96f),
            },
            new WaterStyle
            {
                Name = "Lake", DepthFade = 10f, NormalPower = 0.5f, NormalScale = 0.06f,
                RefractionScale = 0.06f, FoamDepth = 0.04f, Glossiness = 0.95f,
                Top = C(0.12f, 0.33f, 0.45f), Bottom = C(0.02f, 0.1f, 0.2f),
                Shallow = C(0.2f, 0.45f, 0.5f), Surface = C(0.6f, 0.75f, 0.85f),
                Foam = C(0.8f, 0.9f, 0.95f, 0.12f), Tint = C(0.7f, 0.85f, 0.95f),
            },
            new WaterStyle
            {
                Name = "Swamp", DepthFade = 3f, NormalPower = 0.8f, NormalScale = 0.08f,
                RefractionScale = 0.05f, FoamDepth = 0.06f, Glossiness = 0.9f,
                Top = C(0.22f, 0.3f, 0.1f), Bottom = C(0.07f, 0.12f, 0.06f),
                Shallow = C(0.3f, 0.3f, 0.12f), Surface = C(0.6f, 0.65f, 0.4f),
                Foam = C(0.7f, 0.75f, 0.55f, 0.2f), Tint = C(0.6f, 0.75f, 0.45f),
            },
            new WaterStyle
            {
                Name = "Ashlands", DepthFade = 6f, NormalPower = 0.6f, NormalScale = 0.08f,
                RefractionScale = 0.05f, FoamDepth = 0.05f, Glossiness = 0.92f,
                Top = C(0.55f, 0.2f, 0.2f), Bottom = C(0.34f, 0f, 0.06f),
                Shallow = C(0.45f, 0.15f, 0.15f), Surface = C(0.35f, 0.15f, 0.12f),
                Foam = C(0.9f, 0.5f, 0.4f, 0.25f), Tint = C(1f, 0.5f, 0.35f), Pulse = 0.18f,
            },
        };

        /// <summary>
        /// Lists the same names in the same order as All but is not built from it, so a style added
        /// to one has to be added to the other.
        /// </summary>
        internal static readonly string[] Names = { "Game", "Tropical", "Lake", "Swamp", "Ashlands" };

        internal static WaterStyle Get(string name)
        {
            foreach (WaterStyle style in All)
                if (string.Equals(style.Name, name, System.StringComparison.OrdinalIgnoreCase)) return style;
            // A null or unknown name gets the "Game" style, which leaves materials as they are.
            return All[0];
        }

        // Write the type onto a water material, on the game's plain shader properties and on the
        // Ashlands ones. A property the material lacks is left out. "pulse01" scales the top colour.
        internal void Apply(Material m, float pulse01 = 1f)
        {
            // Every write below is guarded by HasProperty through Set and SetC, so one call serves
            // materials carrying either set of property names.
            if (Game || m == null) return;
            Set(m, "_DepthFade", DepthFade);
            Set(m, "_NormalPower", NormalPower);
            Set(m, "_NormalScale", NormalScale);
            Set(m, "_RefractionScale", RefractionScale);
            Set(m, "_FoamDepth", FoamDepth);
            Set(m, "_Glossiness", Glossiness);

            // Multiplying a Unity colour by a float scales alpha too, so the alpha is put back.
            // Example: the Ashlands top (0.55, 0.2, 0.2) at pulse01 0.5 becomes (0.275, 0.1, 0.1)
            // with alpha 1.
            Color top = Top * pulse01;
            top.a = Top.a;
            SetC(m, "_ColorTop", top);
            SetC(m, "_ColorBottom", Bottom);
            SetC(m, "_ColorBottomShallow", Shallow);
            SetC(m, "_SurfaceColor", Surface);
            SetC(m, "_FoamColor", Foam);
            // The Ashlands properties receive the same scaled top and the same other colours as
            // the plain ones.
            SetC(m, "_AshlandsColorTop", top);
            SetC(m, "_AshlandsColorBottom", Bottom);
            SetC(m, "_AshlandsColorBottomShallow", Shallow);
            SetC(m, "_AshlandsSurfaceColor", Surface);
            SetC(m, "_AshlandsFoamColor", Foam);
        }

        private static void Set(Material m, string name, float v)
        {
            if (m.HasProperty(name)) m.SetFloat(name, v);
        }

        private static void SetC(Material m, string name, Color c)
        {
            if (m.HasProperty(name)) m.SetColor(name, c);
        }
    }
}
