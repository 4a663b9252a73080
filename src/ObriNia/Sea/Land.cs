/*
 * Builds and draws the ground of a sea island or a settlement. A height function combines a
 * wobbling shoreline or a settlement distance field with noise, a plateau, a pad, plots and a
 * road. Build samples that function into a square grid mesh and gives it a collider, footstep
 * sounds and a paint mask. Height is the one entry point that the mesh, Slope and other callers
 * share; for settlements it first defers to Snap's recorded heights. Every built Land joins a
 * static list, so Report can switch all grounds between the terrain-copy and plain materials at
 * once. Tick must be called regularly so that a ground built before any game terrain exists picks
 * up the terrain material later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Sea
{
    // The ground you land on: a hill in the water, or a settlement's ground
    // around a plateau.
    //
    // One mesh on static_solid with its own collider and footstep sounds.
    //
    // Drawn with the game's own terrain material once the terrain has loaded,
    // with a paint mask in its _ClearedMaskTex slot (red: dirt around the
    // centre, blue: road and plaza).  Until a terrain material can be found,
    // or in "plain" mode, a flat green skin stands in.  The material hides
    // with the game's own LOD distance.
    internal sealed class Land
    {
        // Half the width of the paved strip.
        private const float RoadHalf = 2.6f;

        internal readonly LandStyle Style;
        internal readonly float Radius;      // shore, on average
        internal readonly float FlatRadius;  // where the summit plateau ends
        internal readonly float Top;         // summit elevation
        internal readonly float Relief;      // rolling hills in the mid slopes
        /// <summary>
        /// Read only when Yard is null, because settlements use their yard's own road. Height reads
        /// it on every call, but the paint mask only sees it if it is set before Build.
        /// </summary>
        internal bool Road;                  // a paved strip running north
        /// <summary>
        /// Read only by PaintMask, which runs once inside Build, so it must be set before Build. A
        /// value of zero or less paints no red.
        /// </summary>
        internal float DirtRadius;           // dirt painted around the centre
        internal YardShape Yard;             // the settlement on the plateau, or none
        /// <summary>
        /// Used only in settlement mode: wherever TryGet succeeds, Height returns its value and
        /// skips YardHeight entirely.
        /// </summary>
        internal SeaPieces.TerrainGrid Snap; // recorded heights that take precedence
        /// <summary>
        /// NoPlants checks this first, so it overrides every shape test.
        /// </summary>
        internal bool Frozen;                // nothing is planted anywhere

        /// <summary>
        /// Set by Build. Draw and Tick do nothing while it is null, and Report reads its bounds to
        /// find the nearest ground.
        /// </summary>
        private MeshRenderer drawn;
        /// <summary>
        /// Random phases added to Shore's sine terms. They are drawn once, so the outline never
        /// changes for this Land.
        /// </summary>
        private readonly float[] phase = new float[4];
        /// <summary>
        /// These shift where this land samples the noise, so two lands with the same sizes still
        /// differ.
        /// </summary>
        private readonly float ox, oz;       // noise offsets, this land's own

        private static Texture2D blank;
        /// <summary>
        /// Made once in Build and handed to every new terrain material that Draw creates.
        /// </summary>
        private Texture2D maskTexture;
        /// <summary>
        /// True after a terrain-mode Draw found no terrain material. Tick retries only while it
        /// holds.
        /// </summary>
        private bool lacksTerrain;
        /// <summary>
        /// The Time.time before which Tick will not look for terrain again.
        /// </summary>
        private float nextTry;
        /// <summary>
        /// The plain-mode material, shared by every Land and built once by UnderMaterial.
        /// </summary>
        private static Material underMaterial;

        /// <summary>
        /// Draws four phases and then two offsets from rng, in that order, so the same Random state
        /// always gives the same shape. Yard stays null, so Shore, Height and PaintMask take their
        /// island branches.
        /// </summary>
        internal Land(System.Random rng, LandStyle style, float radius, float flatRadius, float top, float relief)
        {
            Style = style;
            Radius = radius;
            FlatRadius = flatRadius;
            Top = top;
            Relief = relief;
            // Each phase falls in [0, 6.283).
            for (int i = 0; i < phase.Length; i++)
            {
                phase[i] = (float)rng.NextDouble() * 6.283f;
            }
            ox = (float)rng.NextDouble() * 500f;
            oz = (float)rng.NextDouble() * 500f;
        }

        // A settlement on the plateau.  The noise is seeded from the site
        // alone, so every visitor sees the same ground.
        internal Land(int site, YardShape yard, float top, float relief)
        {
            // Settlements always get the Meadows biome colour and grass footsteps. Radius and
            // FlatRadius come from the yard's disc and its plateau edge.
            Style = LandStyle.Meadows;
            Radius = yard.Disc;
            FlatRadius = yard.HillFrom;
            Top = top;
            Relief = relief;
            Yard = yard;
            // The private Random depends on nothing but site, so the phases and offsets do too.
            // For example, site 3 always seeds 3·7919 + 1301 = 25058.
            System.Random rng = new System.Random((site * 7919) + 1301);
            for (int i = 0; i < phase.Length; i++)
            {
                phase[i] = (float)rng.NextDouble() * 6.283f;
            }
            ox = (float)rng.NextDouble() * 500f;
            oz = (float)rng.NextDouble() * 500f;
        }

        // The shoreline's distance from the centre at a bearing.
        internal float Shore(float angle)
        {
            // A settlement outline has no closed form, so the shore is found by searching the
            // distance field.
            if (Yard != null)
            {
                return YardShore(angle);
            }
            // Lobes at 3, 5 and 9 per turn add up to at most ±0.235 of Radius. For example, Radius
            // 40 gives a shore between 30.6 and 49.4.
            float wobble = 0.13f * Mathf.Sin((3f * angle) + phase[0])
                + 0.07f * Mathf.Sin((5f * angle) + phase[1])
                + 0.035f * Mathf.Sin((9f * angle) + phase[2]);
            return Radius * (1f + wobble);
        }

        // The farthest the shoreline can reach.
        internal float MaxShore
        {
            // Build sizes its mesh as 1.3 times this value, so the mesh extent follows it
            // directly.
            get { return Yard != null ? 75f : Radius * 1.25f; }
        }

        /// <summary>
        /// A clamped smoothstep: 0 for u ≤ 0, 1 for u ≥ 1, and 3u² − 2u³ in between. For example,
        /// 0.5 gives 0.5 and 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - (2f * u));
        }

        // The settlement's distance field: the disc, or the disc blended with
        // a rounded box.
        internal float YardDistance(float x, float z)
        {
            YardShape y = Yard;
            // The result is negative inside, zero on the edge and positive outside; callers treat
            // > 0 as water.
            float disc = Mathf.Sqrt((x * x) + (z * z)) - y.Disc;
            if (!y.Box)
            {
                return disc;
            }
            // The box is centred on x = 0 and spans z from BoxFrom to BoxTo. dx and dz measure
            // from the box with its half-sizes shrunk by Corner.
            float cz = (y.BoxFrom + y.BoxTo) * 0.5f;
            float hz = (y.BoxTo - y.BoxFrom) * 0.5f;
            float dx = Mathf.Abs(x) - (y.BoxHalf - y.Corner);
            float dz = Mathf.Abs(z - cz) - (hz - y.Corner);
            float rx = Mathf.Max(dx, 0f);
            float rz = Mathf.Max(dz, 0f);
            // Rounded-box distance: the outside length plus the inside term, minus Corner to round
            // the corners back out.
            float box = Mathf.Sqrt((rx * rx) + (rz * rz))
                + Mathf.Min(Mathf.Max(dx, dz), 0f) - y.Corner;
            // A smooth minimum with a 14-unit blend. Where disc and box are within 14 of each
            // other, the union bulges outward by up to 3.5. Equal distances give k = 1 and
            // subtract 3.5; a gap of 7 gives k = 0.5 and subtracts 0.875.
            float k = Mathf.Max(14f - Mathf.Abs(disc - box), 0f) / 14f;
            return Mathf.Min(disc, box) - (k * k * 14f * 0.25f);
        }

        private static float Noise(float a, float b)
        {
            return (float)DUtils.PerlinNoise((double)(a + 1000f), (double)(b + 1000f));
        }

        // The distance field with a little noise on the shoreline.
        internal float ShoreDistance(float x, float z)
        {
            // Noise is sampled at 0.045 per unit and scaled by (n − 0.5)·4, so a noise value of
            // 0..1 moves the shore by up to ±2 units.
            return YardDistance(x, z) + ((Noise(x * 0.045f + ox, z * 0.045f + oz) - 0.5f) * 4f);
        }

        internal float PavedWeight(float x, float z)
        {
            // Returns zero away from settlements or when the yard has no paved road. Otherwise it
            // returns the stronger of the road and plaza weights, each 0..1.
            if (Yard == null || !Yard.PavedRoad)
            {
                return 0f;
            }
            return Mathf.Max(YardRoadWeight(x, z), YardPlazaWeight(x, z));
        }

        // Where nothing is planted: the plateau, the road, the plaza, the
        // plots and the pad.
        internal bool NoPlants(float x, float z)
        {
            YardShape y = Yard;
            if (Frozen)
            {
                return true;
            }
            // A negative PlantFree means no radius was given, so the clear disc reaches 10 units
            // past the plateau edge.
            float keep = y.PlantFree >= 0f ? y.PlantFree : (y.HillFrom + 10f);
            if ((x * x) + (z * z) < keep * keep)
            {
                return true;
            }
            // The road band runs from 3 before the road's start to 3 past the plaza's far edge,
            // within 7 of the winding centre line.
            if (y.PavedRoad
                && z > y.RoadFrom - 3f && z < y.PlazaZ + y.PlazaHalfZ + 3f
                && Mathf.Abs(x - y.RoadX(z)) < 7f)
            {
                return true;
            }
            // The plaza keeps a 3-unit clear margin on every side.
            if (y.PavedRoad
                && Mathf.Abs(x) < y.PlazaHalfX + 3f && Mathf.Abs(z - y.PlazaZ) < y.PlazaHalfZ + 3f)
            {
                return true;
            }
            // Each plot keeps a 3-unit ring clear beyond its radius.
            foreach (YardShape.Plot p in y.Plots)
            {
                float dx = x - p.X;
                float dz = z - p.Z;
                if ((dx * dx) + (dz * dz) < (p.R + 3f) * (p.R + 3f))
                {
                    return true;
                }
            }
            // The pad's clear rectangle extends 4 past its half-width in x and 3 past its
            // half-depth in z.
            if (y.UsePad && Mathf.Abs(x) < y.PadHalfX + 4f && Mathf.Abs(z - y.PadZ) < y.PadHalfZ + 3f)
            {
                return true;
            }
            return false;
        }

        // The shoreline at one bearing: walked outward until the distance
        // field turns positive, then narrowed down by bisection.
        private float YardShore(float angle)
        {
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            // Holds the last radius known to be inside, so the crossing lies between it and the
            // first radius outside.
            float inside = 0f;
            // Walks outward in steps of 2 up to 160. If the very first step is already outside,
            // the bracket starts at 0.
            for (float r = 2f; r <= 160f; r += 2f)
            {
                if (YardDistance(cos * r, sin * r) > 0f)
                {
                    float lo = inside;
                    float hi = r;
                    // Six halvings shrink the 2-unit bracket to about 0.03. Returning lo keeps the
                    // point on the land side.
                    for (int i = 0; i < 6; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (YardDistance(cos * mid, sin * mid) > 0f) hi = mid; else lo = mid;
                    }
                    return lo;
                }
                inside = r;
            }
            // When no crossing is found within 160, the shore is reported at 160.
            return 160f;
        }

        // 1 on the settlement's road, fading out at its ends and sides.
        internal float YardRoadWeight(float x, float z)
        {
            YardShape y = Yard;
            // span rises from 0 to 1 as z goes from RoadFrom − 1 to RoadFrom + 1. It falls back to
            // 0 between 1 and 3 units past the plaza's near edge.
            float span = Smooth((z - (y.RoadFrom - 1f)) / 2f)
                * (1f - Smooth((z - ((y.PlazaZ - y.PlazaHalfZ) + 1f)) / 2f));
            if (span <= 0f)
            {
                return 0f;
            }
            // Across the road the weight stays 1 within RoadHalf of RoadX(z), then falls to 0 over
            // the next 3.5 units.
            return span * (1f - Smooth((Mathf.Abs(x - y.RoadX(z)) - y.RoadHalf) / 3.5f));
        }

        // 1 on the plaza, fading out at its edges.
        internal float YardPlazaWeight(float x, float z)
        {
            YardShape y = Yard;
            // This is the product of two edge ramps. It is 1 inside the rectangle and reaches 0
            // 1.5 units outside either edge, so corners fade faster than sides.
            return (1f - Smooth((Mathf.Abs(x) - y.PlazaHalfX) / 1.5f))
                * (1f - Smooth((Mathf.Abs(z - y.PlazaZ) - y.PlazaHalfZ) / 1.5f));
        }

        // The settlement's land: flat on the plateau, sloping to its apron.
        private float YardHeight(float x, float z)
        {
            YardShape y = Yard;
            float d = Mathf.Sqrt((x * x) + (z * z));
            // Everything within HillFrom of the centre is exactly Top, with no noise.
            if (d <= y.HillFrom)
            {
                return Top;
            }
            float shore = ShoreDistance(x, z);
            if (shore > 0f)
            {
                // Past the shore the seabed drops from ShelfBase at 0.6 per unit and bottoms out
                // 12 below it. For example, 10 out gives ShelfBase − 6 and 25 out gives ShelfBase
                // − 12.
                return y.ShelfBase - Mathf.Min(shore * 0.6f, 12f);
            }
            float inland = -shore;
            // The beach rises from 0 at the shoreline to Inland across BeachWidth units.
            float e = y.Inland * Smooth(inland / y.BeachWidth);
            if (Relief > 0f)
            {
                // fade keeps noise off the first 3 units of beach and reaches full strength 9
                // units inland.
                float fade = Smooth((inland - 3f) / 6f);
                e += ((Noise((x * 0.085f) + ox, (z * 0.085f) + oz) - 0.5f) * 2f * Relief) * fade;
                if (Relief >= 1.5f)
                {
                    // a lower, broader roll on top
                    e += ((Noise((x * 0.03f) + ox + 77f, (z * 0.03f) + oz + 77f) - 0.5f) * 2f * Relief * 0.9f) * fade;
                }
                // away from the beach the ground stays above a floor
                if (inland > 2f)
                {
                    // The floor is 2.2 when more than 8 inland with strong relief, otherwise 0.35.
                    // It applies only past 2 inland, so the beach itself can still meet the water.
                    e = Mathf.Max(e, inland > 8f && Relief >= 1.5f ? 2.2f : 0.35f);
                }
            }
            // Blends toward Top over HillSlope units past the plateau edge. At HillFrom the result
            // is Top; from HillFrom + HillSlope outward, the rolled ground alone remains.
            e = Mathf.Lerp(e, Top, 1f - Smooth((d - y.HillFrom) / y.HillSlope));
            if (y.UsePad)
            {
                // The pad fades out over 6 units beyond its rectangle. Its target is scaled by the
                // beach ramp, so a pad that reaches the shore still meets the water.
                float pad = (1f - Smooth((Mathf.Abs(x) - y.PadHalfX) / 6f))
                    * (1f - Smooth((Mathf.Abs(z - y.PadZ) - y.PadHalfZ) / 6f));
                if (pad > 0f)
                {
                    e = Mathf.Lerp(e, y.PadHeight * Smooth(inland / y.BeachWidth), pad);
                }
            }
            // Later blends win: plots override the pad, and the road overrides both.
            foreach (YardShape.Plot p in y.Plots)
            {
                float dx = x - p.X;
                float dz = z - p.Z;
                // Each plot levels to its height H within radius R and fades over 5 more units.
                // The Smooth(inland / 3) factor lets go of plots at the shoreline.
                float h = 1f - Smooth((Mathf.Sqrt((dx * dx) + (dz * dz)) - p.R) / 5f);
                if (h > 0f)
                {
                    e = Mathf.Lerp(e, p.H, h * Smooth(inland / 3f));
                }
            }
            if (y.PavedRoad)
            {
                // the road: from the plateau's level down to the pad's
                float road = YardRoadWeight(x, z);
                if (road > 0f)
                {
                    // The road's target runs from Top at the plateau edge down to PadHeight 6
                    // units later, forming a ramp down to the pad.
                    float t = Mathf.Lerp(Top, y.PadHeight, Smooth((z - y.HillFrom) / 6f));
                    e = Mathf.Lerp(e, t, road);
                }
            }
            return e;
        }

        // The height of the ground at a position.
        internal float Height(float x, float z)
        {
            if (Yard != null)
            {
                float h;
                // Recorded heights take precedence over the computed field wherever Snap has one.
                if (Snap != null && Snap.TryGet(x, z, out h))
                {
                    return h;
                }
                return YardHeight(x, z);
            }
            float r = Mathf.Sqrt((x * x) + (z * z));
            float shore = Shore(Mathf.Atan2(z, x));
            // t is the distance as a fraction of this bearing's shore, so the plateau and slopes
            // follow the wobble. For example, a shore of 50 with FlatRadius 10 puts the plateau
            // edge at t = 0.2.
            float t = r / shore;
            float flat = FlatRadius / shore;
            if (t <= flat)
            {
                return Top;
            }
            // on the road's band the strip's own height, falling from the
            // summit to just above the water at the northern shore
            float road = Road ? RoadWeight(x, z) : 0f;
            if (road > 0f)
            {
                // The shore at bearing π/2, which is +z, serves as the road's far end.
                float avg = Shore(Mathf.PI / 2f);
                // into is 1 at z = FlatRadius and 0 at that shore, with the divisor kept at least
                // 1. For example, a shore of 50, FlatRadius 10 and z 30 give into 0.5, so the
                // strip sits halfway between 0.30 and Top.
                float into = Mathf.Clamp01((avg - z) / Mathf.Max(1f, avg - FlatRadius));
                float stripH = Mathf.Lerp(0.30f, Top, into);
                return Mathf.Lerp(Terrain(x, z, t, flat), stripH, road);
            }
            return Terrain(x, z, t, flat);
        }

        // The road's centre line: a gentle sinusoid.
        private float RoadX(float z)
        {
            // Swings up to 5 units either side, with a period of about 69 units of z, and is
            // centred on x = 0 at the plateau edge.
            return 5f * Mathf.Sin((z - FlatRadius) / 11f);
        }

        // 1 on the strip, fading to nothing a few units past its edges.
        private float RoadWeight(float x, float z)
        {
            float avgShore = Shore(Mathf.PI / 2f);
            // The strip runs from 1 before the plateau edge to 3 past the northern shore. Outside
            // that z range it has no weight at all, with no fade at the ends.
            if (z < FlatRadius - 1f || z > avgShore + 3f)
            {
                return 0f;
            }
            return 1f - Smooth((Mathf.Abs(x - RoadX(z)) - RoadHalf) / 3.5f);
        }

        private float Terrain(float x, float z, float t, float flat)
        {
            // t up to 1 is land; beyond 1 is seabed.
            if (t <= 1f)
            {
                // u maps the slope from the plateau edge (0) to the shore (1), so the height falls
                // smoothly from Top to exactly 0 at the shoreline.
                float u = (t - flat) / (1f - flat);
                float h = Mathf.Lerp(Top, 0f, Smooth(u));
                if (Relief > 0f)
                {
                    // hills in the middle of the slope, faded toward the
                    // plateau and the beach
                    float mid = Smooth((t - flat) / 0.18f) * Smooth((0.96f - t) / 0.18f);
                    // Uses Unity's Mathf.PerlinNoise directly, not the Noise helper that
                    // settlements use.
                    h += (((Mathf.PerlinNoise((x * 0.085f) + ox, (z * 0.085f) + oz) - 0.5f) * 2f * Relief) * mid);
                    if (t < 0.97f)
                    {
                        // the relief never digs below the water inland
                        h = Mathf.Max(h, 0.35f);
                    }
                }
                return h;
            }
            // The seabed falls 24 per unit of t beyond the shore, down to a floor of −12. For
            // example, t = 1.25 gives −6, and the floor is reached by t = 1.5.
            return Mathf.Max(-(t - 1f) * 24f, -12f);
        }

        // Terrain gradient, meters of rise per meter of run.
        internal float Slope(float x, float z)
        {
            // Central differences over 2 units; halving the magnitude gives rise per unit of run.
            // Each call costs four Height evaluations.
            float d = 1f;
            float dx = Height(x + d, z) - Height(x - d, z);
            float dz = Height(x, z + d) - Height(x, z - d);
            return Mathf.Sqrt((dx * dx) + (dz * dz)) * 0.5f;
        }

        /// <summary>
        /// Every Land that has gone through Build. Report walks this list to redraw or inspect
        /// grounds.
        /// </summary>
        private static readonly List<Land> loaded = new List<Land>();
        // How the land is drawn: "terrain" or "plain".
        private static string mode = "terrain";

        /// <summary>
        /// Any style not listed, Meadows included, maps to the Meadows biome.
        /// </summary>
        private static Heightmap.Biome BiomeOf(LandStyle style)
        {
            switch (style)
            {
                case LandStyle.BlackForest: return Heightmap.Biome.BlackForest;
                case LandStyle.Swamp: return Heightmap.Biome.Swamp;
                case LandStyle.Mountain: return Heightmap.Biome.Mountain;
                case LandStyle.Plains: return Heightmap.Biome.Plains;
                case LandStyle.Mistlands: return Heightmap.Biome.Mistlands;
                default: return Heightmap.Biome.Meadows;
            }
        }

        // The footstep sounds the game gives each ground.
        private static FootStep.GroundMaterial StepsOf(LandStyle style)
        {
            // Only Swamp and Mountain differ from grass.
            switch (style)
            {
                case LandStyle.Swamp: return FootStep.GroundMaterial.Mud;
                case LandStyle.Mountain: return FootStep.GroundMaterial.Snow;
                default: return FootStep.GroundMaterial.Grass;
            }
        }

        // The material of a game terrain that has already loaded.
        private static Material TerrainMaterial()
        {
            // Takes the first loaded heightmap that has a material. It returns null until some
            // terrain has loaded, which callers treat as "try later".
            foreach (Heightmap h in Heightmap.GetAllHeightmaps())
            {
                if (h != null && h.m_material != null)
                {
                    return h.m_material;
                }
            }
            return null;
        }

        internal GameObject Build(Transform root)
        {
            // The mesh covers a square 1.3 times MaxShore out in each direction, leaving a seabed
            // margin beyond the farthest shore.
            float outer = MaxShore * 1.3f;
            // about 140 cells a side, never finer than 1.5 units
            float cell = Mathf.Max(1.5f, outer * 2f / 140f);
            // For example, Radius 40 gives MaxShore 50, outer 65, cell max(1.5, 0.93) = 1.5 and n
            // = 88 vertices a side. A settlement's 75 gives outer 97.5, cell 1.5 and n = 131.
            int n = Mathf.CeilToInt(outer * 2f / cell) + 1;
            Vector3[] vertices = new Vector3[n * n];
            Color32[] colors = new Color32[n * n];
            Vector2[] uvs = new Vector2[n * n];
            Color32 biomeColor = Heightmap.GetBiomeColor(BiomeOf(Style));
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float x = -outer + (col * cell);
                    float z = -outer + (row * cell);
                    // Indices are row-major: rows step in z and columns step in x.
                    int i = (row * n) + col;
                    vertices[i] = new Vector3(x, Height(x, z), z);
                    // Every vertex gets the same biome colour.
                    colors[i] = biomeColor;
                    // uv: X->u, Z->v over the whole block, matching the paint mask
                    uvs[i] = new Vector2((float)col / (n - 1), (float)row / (n - 1));
                }
            }
            int[] triangles = new int[(n - 1) * (n - 1) * 6];
            int t = 0;
            for (int row = 0; row < n - 1; row++)
            {
                for (int col = 0; col < n - 1; col++)
                {
                    // a, b, c and d go round one cell. Both triangles share the b–d diagonal and
                    // have the same winding.
                    int a = (row * n) + col;
                    int b = (row * n) + col + 1;
                    int c = ((row + 1) * n) + col + 1;
                    int d = ((row + 1) * n) + col;
                    triangles[t++] = a;
                    triangles[t++] = d;
                    triangles[t++] = b;
                    triangles[t++] = b;
                    triangles[t++] = d;
                    triangles[t++] = c;
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "SeaIsland " + Style;
            // Switches to 32-bit indices above 60000 vertices. For example, 88² = 7744 and 131² =
            // 17161 both stay on 16-bit.
            mesh.indexFormat = vertices.Length > 60000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            // Normals are averaged from the triangles, so they must be computed after the
            // triangles are assigned.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            GameObject ground = new GameObject("Ground");
            ground.transform.SetParent(root, false);
            int staticSolid = LayerMask.NameToLayer("static_solid");
            // If the layer does not exist, the object stays on its default layer.
            if (staticSolid >= 0)
            {
                ground.layer = staticSolid;
            }
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = ground.AddComponent<MeshRenderer>();
            // Stored before Draw, because Draw does nothing without it.
            drawn = r;
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            // The mask spans the same square as the mesh, so uv 0..1 lines up with its pixels.
            maskTexture = PaintMask(outer);
            Draw();
            // Registered after the first Draw, so a later mode change from Report redraws this
            // ground too.
            loaded.Add(this);

            // The collider shares the render mesh, so the height you walk on matches the height
            // that is drawn.
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            ground.AddComponent<FootStepCollider>().m_material = StepsOf(Style);
            return ground;
        }

        // Retries the terrain material every few seconds while it is missing.
        internal void Tick()
        {
            // Returns unless the last Draw lacked terrain. When it does lack terrain,
            // TerrainMaterial is looked up at most once every 3 seconds of Time.time.
            if (!lacksTerrain || drawn == null || Time.time < nextTry)
            {
                return;
            }
            nextTry = Time.time + 3f;
            if (TerrainMaterial() != null)
            {
                // Draw then makes a fresh material copy and clears lacksTerrain.
                Draw();
            }
        }

        // The paint mask over the whole block: black ground, red dirt around
        // the centre, blue on the road and the plaza.
        private Texture2D PaintMask(float half)
        {
            // About one pixel per 1.1 units, clamped to 64..256. For example, half 65 gives
            // ceil(118.2) = 119 pixels a side.
            int size = Mathf.Clamp(Mathf.CeilToInt(half * 2f / 1.1f), 64, 256);
            Texture2D paint = new Texture2D(size, size, TextureFormat.RGBA32, false);
            paint.name = "SeaIslandPaint";
            paint.wrapMode = TextureWrapMode.Clamp;
            paint.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            Color bare = new Color(0f, 0f, 0f, 1f);
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // The first and last pixels land on the square's edges, the same span the mesh
                    // vertices cover.
                    float x = -half + (float)col / (size - 1) * half * 2f;
                    float z = -half + (float)row / (size - 1) * half * 2f;
                    Color c = bare;
                    if (DirtRadius > 0f)
                    {
                        float d = Mathf.Sqrt((x * x) + (z * z));
                        // Dirt is full within 0.55 of DirtRadius and gone by 1.05 of it. For
                        // example, DirtRadius 20 is fully red out to 11 and has none past 21.
                        c = Color.Lerp(c, new Color(1f, 0f, 0f, 1f), 1f - Smooth((d - DirtRadius * 0.55f) / (DirtRadius * 0.5f)));
                    }
                    if (Yard != null)
                    {
                        float paved = Mathf.Max(YardRoadWeight(x, z), YardPlazaWeight(x, z));
                        if (paved > 0f)
                        {
                            // The weight is multiplied by 1.4 before smoothing, so blue is full
                            // from a weight of about 0.71. Lerping from the current colour means
                            // blue replaces the red dirt instead of mixing with it.
                            c = Color.Lerp(c, new Color(0f, 0f, 1f, 1f), Smooth(paved * 1.4f));
                        }
                    }
                    else if (Road)
                    {
                        // Island roads use the island's own strip, which has no fade at its ends.
                        float road = RoadWeight(x, z);
                        if (road > 0f)
                        {
                            c = Color.Lerp(c, new Color(0f, 0f, 1f, 1f), Smooth(road * 1.4f));
                        }
                    }
                    pixels[(row * size) + col] = c;
                }
            }
            paint.SetPixels(pixels);
            paint.Apply();
            return paint;
        }

        // The distance the game hides its own terrain pieces at.
        private static float LodHideDistance()
        {
            try
            {
                // Looks up the game's non-public static GetLodHideDistance and calls it only once
                // ZNet and ZoneSystem instances exist. If they are absent or anything throws, the
                // distance falls back to 128.
                MethodInfo method = typeof(Heightmap).GetMethod("GetLodHideDistance", BindingFlags.NonPublic | BindingFlags.Static);
                if (method != null && ZNet.instance != null && ZoneSystem.instance != null)
                {
                    return (float)method.Invoke(null, null);
                }
            }
            catch (Exception)
            {
            }
            return 128f;
        }

        private void Draw()
        {
            if (drawn == null)
            {
                return;
            }
            // Plain mode never looks for terrain, so lacksTerrain ends up false and Tick stops
            // retrying.
            bool plain = mode == "plain";
            // Every terrain-mode Draw makes a new material copy from whatever terrain material is
            // loaded now.
            Material m = plain ? null : GroundMaterial(maskTexture);
            lacksTerrain = !plain && m == null;
            if (plain)
            {
                Material under = UnderMaterial();
                drawn.sharedMaterial = under;
                drawn.enabled = under != null;
                return;
            }
            // Without a terrain material the renderer is hidden until Tick finds one.
            drawn.enabled = m != null;
            if (m != null)
            {
                drawn.sharedMaterial = m;
                MaterialPropertyBlock b = new MaterialPropertyBlock();
                drawn.GetPropertyBlock(b);
                // The hide distance goes into a per-renderer property block, so it stays with this
                // renderer whatever shared material it has.
                b.SetFloat("_LodHideDistance", LodHideDistance());
                drawn.SetPropertyBlock(b);
            }
        }

        // The plain green skin: the wood floor's material, or a stock shader,
        // tinted green with the terrain's texture where there is one.
        private static Material UnderMaterial()
        {
            // Once built, the same material is returned to every Land.
            if (underMaterial != null)
            {
                return underMaterial;
            }
            try
            {
                Material basis = null;
                ZNetScene scene = ZNetScene.instance;
                // Prefers a copy of the wood_floor prefab's material, which can only be found once
                // ZNetScene exists.
                GameObject floor = scene != null ? scene.GetPrefab("wood_floor") : null;
                MeshRenderer floorRenderer = floor != null ? floor.GetComponentInChildren<MeshRenderer>(true) : null;
                if (floorRenderer != null && floorRenderer.sharedMaterial != null)
                {
                    basis = floorRenderer.sharedMaterial;
                }
                Texture texture = null;
                Material terrain = TerrainMaterial();
                if (terrain != null && terrain.HasProperty("_MainTex"))
                {
                    texture = terrain.GetTexture("_MainTex");
                }
                Material m = null;
                if (basis != null)
                {
                    m = new Material(basis);
                    m.name = "SeaIslandUnder";
                }
                else
                {
                    Shader shader = null;
                    // Searches every loaded shader. Standard wins at once; otherwise the last
                    // Legacy Shaders/Diffuse seen is kept, and Sprites/Default is the last resort.
                    foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    {
                        if (s.name == "Legacy Shaders/Diffuse" || s.name == "Standard")
                        {
                            shader = s;
                            if (s.name == "Standard")
                            {
                                break;
                            }
                        }
                    }
                    if (shader == null)
                    {
                        shader = Shader.Find("Sprites/Default");
                    }
                    if (shader != null)
                    {
                        m = new Material(shader);
                        m.name = "SeaIslandUnder";
                    }
                }
                if (m == null)
                {
                    return null;
                }
                if (m.HasProperty("_Color"))
                {
                    // Only properties the chosen shader actually has are set, so any base material
                    // can take the tint.
                    m.SetColor("_Color", new Color(0.55f, 0.72f, 0.36f, 1f));
                }
                if (m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", null);
                }
                if (texture != null && m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", texture);
                    // A scale of 40 repeats the terrain texture 40 times across the mesh's 0..1 uv
                    // range.
                    m.SetTextureScale("_MainTex", new Vector2(40f, 40f));
                }
                if (terrain != null || underMaterial == null)
                {
                    underMaterial = m;
                }
                return m;
            }
            catch (Exception e)
            {
                // An exception leaves nothing cached, so the next call tries again.
                SeaLog.Warn("island ground: the second skin could not be made: " + e.Message);
                return null;
            }
        }

        internal static string Report(string word, Vector3 from)
        {
            // A mode word sets the mode for every loaded ground and redraws each one. Any other
            // word reports on the ground whose renderer bounds centre is nearest to from.
            if (word == "terrain" || word == "plain")
            {
                mode = word;
                foreach (Land land in loaded)
                {
                    if (land != null)
                    {
                        land.Draw();
                    }
                }
                return "grounds drawn with the " + mode + " material (" + loaded.Count + " loaded).";
            }
            Land best = null;
            float bestD = float.MaxValue;
            foreach (Land land in loaded)
            {
                if (land == null || land.drawn == null)
                {
                    continue;
                }
                // Squared distances are compared here; only the winner's is square-rooted, for the
                // message.
                float d = (land.drawn.bounds.center - from).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = land;
                }
            }
            if (best == null)
            {
                return "no island ground is loaded (mode " + mode + ").";
            }
            MeshRenderer r = best.drawn;
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            // Reads the same property block Draw writes, to show the hide distance that was
            // actually set.
            r.GetPropertyBlock(b);
            Material m = r.sharedMaterial;
            return "nearest ground (" + best.Style + ", " + Mathf.Sqrt(bestD).ToString("0") + " m): enabled "
                + r.enabled + ", visible " + r.isVisible + ", layer " + LayerMask.LayerToName(r.gameObject.layer)
                + ", material " + (m != null ? m.name + "/" + (m.shader != null ? m.shader.name : "?") : "none")
                + ", bounds " + r.bounds.size.ToString("0") + ", mode " + mode + ", _LodHideDistance "
                + b.GetFloat("_LodHideDistance").ToString("0") + ", y " + r.transform.position.y.ToString("0.0")
                + (best.lacksTerrain ? "; the game's terrain material is still missing" : "");
        }

        // ---- ground ------------------------------------------------------

        private static bool ShaderLogged;

        /// <summary>
        /// Limits the missing-terrain warning to one per run, while Tick keeps retrying quietly.
        /// </summary>
        private static bool NoTerrainLogged;

        // The ground's material: a copy of the game's terrain material, with
        // the paint in its mask slot.
        private static Material GroundMaterial(Texture2D paint)
        {
            // Each call returns a new Material, copied from the first terrain material
            // TerrainMaterial finds.
            Material source = TerrainMaterial();
            if (source == null)
            {
                if (!NoTerrainLogged)
                {
                    NoTerrainLogged = true;
                    SeaLog.Warn("island ground: no piece of the game's terrain is loaded yet to take its material from: the ordinary green ground shows until one is.");
                }
                return null;
            }
            Material m = new Material(source);
            m.name = "SeaIslandGround";
            // The paint mask goes into the _ClearedMaskTex slot, where the uv coordinates read it.
            m.SetTexture("_ClearedMaskTex", paint);
            m.SetFloatArray("_depth", new float[4]);
            // log the shader's properties once
            if (!ShaderLogged)
            {
                ShaderLogged = true;
                StringBuilder props = new StringBuilder();
                Shader sh = source.shader;
                if (sh != null)
                {
                    // Logs at most the first 40 property names.
                    for (int i = 0, n = sh.GetPropertyCount(); i < n && i < 40; i++)
                    {
                        props.Append(sh.GetPropertyName(i)).Append(' ');
                    }
                }
                SeaLog.Info("island ground: material of the game's terrain (" + source.name + ", shader "
                    + (sh != null ? sh.name : "?") + "; properties: " + props.ToString().Trim() + ").");
            }
            return m;
        }
    }
}
